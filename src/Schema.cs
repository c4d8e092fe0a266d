/*
 * Holds the server-side state of one player and the two views of it that go over the network.
 * PlayerData moves the player toward a destination a little each frame, spends and earns coins,
 * and moves troops between its army and forts. Every change sets needSendUpdate, and the next
 * Update sends a PlayerDataLoggedIn snapshot to the owner as two newline-separated strings.
 * PlayerPublicData is the smaller view, written to and read from a PhotonStream field by field.
 * Troop counts are indexed in GameState.PossibleTroops order on both sides of the wire.
 */
using System;
using System.Linq;
using UnityEngine;
using System.Text;

public class PlayerData : ScriptableObject
{
    /// <summary>
    /// These fields are the ones copied into PlayerDataLoggedIn; the fields below them stay on the
    /// server.
    /// </summary>
    public string username;
    public Vector2 position;
    public bool enroute;
    public Vector2 destination;
    public int coin;
    public DateTime timeForNextCoin;
    public Army troopCounts;

    public string password;
    public Guid guid;
    public Vector2 velocity;
    public PhotonPlayer owner;
    /// <summary>
    /// Dirty flag set by every mutator and cleared by Update once per frame, so several changes in
    /// one frame produce a single send.
    /// </summary>
    public bool needSendUpdate;

    public int fortCount;

    /// <summary>
    /// Logout and a disconnect both null owner, so this is the only logged-in state there is.
    /// </summary>
    public bool loggedIn { get { return owner != null; } }

    /// <summary>
    /// New players start at a random map point with 100 coins, no forts, an empty army and a coin
    /// already due. Both branches set needSendUpdate: SetDestination through a successful move,
    /// StopMoving unconditionally.
    /// </summary>
    public static PlayerData Create(string usernameIn, string passwordIn, PhotonPlayer ownerIn, bool randomDestination = false)
    {
        var pd = CreateInstance<PlayerData>();
        pd.username = usernameIn;
        pd.position = GameState.RandomPointOnMap();
        pd.password = passwordIn;
        pd.guid = Guid.NewGuid();
        pd.owner = ownerIn;
        pd.fortCount = 0;
        pd.coin = 100;
        pd.timeForNextCoin = DateTime.Now;
        pd.troopCounts = Army.Create();

        if (randomDestination)
        {
            pd.SetDestination(GameState.RandomPointOnMap());
        }
        else
        {
            pd.StopMoving();
        }

        return pd;
    }

    public PlayerPublicData PublicData()
    {
        // Only name, position and login state are exposed here; coins, troops and destination stay
        // private to the owner.
        return new PlayerPublicData { position = position, username = username, loggedIn = loggedIn };
    }
    public PlayerDataLoggedIn LoggedInData()
    {
        return new PlayerDataLoggedIn
        {
            position = position,
            username = username,
            enroute = enroute,
            destination = destination,
            coin = coin,
            timeForNextCoin = timeForNextCoin,
            troops = troopCounts
        };
    }

    /// <summary>
    /// The server calls this once per frame for every player. Movement runs first so that a step
    /// taken this frame is included in the send below.
    /// </summary>
    public void Update()
    {
        UpdatePosition();

        if (needSendUpdate)
        {
            if (owner != null)
            {
                String basicData, troopData;
                LoggedInData().ToSend(out basicData, out troopData);
                Server.singleton.bridge.SendSemiPublicData(owner, basicData, troopData);
            }

            // The flag is cleared even when there is no owner, so changes made while logged out
            // are not queued for a later login.
            needSendUpdate = false;
        }
    }

    /// <summary>
    /// velocity has length 1, so each frame moves deltaTime units. Example: a 0.02 s frame moves
    /// 0.02 units, and if only 0.015 remains the player snaps onto the destination and stops
    /// instead of overshooting.
    /// </summary>
    void UpdatePosition()
    {
        if (enroute)
        {
            var distanceToTravel = (position - destination).magnitude;
            var tempVect = velocity * Time.deltaTime;
            if (distanceToTravel < tempVect.magnitude)
            {
                position = destination;
                StopMoving();
            }
            else
            {
                position += tempVect;
            }

            // This can happen somehow
            if (!GameState.singleton.IsInBounds(position))
            {
                Debug.Log(String.Format("We got out of bounds. Pos = {0} Dest = {1} Vel = {2} Shift = {3}",
                    position.ToString("F2"),
                    destination.ToString("F2"),
                    velocity.ToString("F2"),
                    tempVect.ToString("F2")));
                // Clamping and stopping together leave the player at rest on the map edge rather
                // than steering it back toward a destination outside the map.
                position = GameState.ClampInBounds(position);
                StopMoving();
            }

            // While moving the flag is set every frame, so the owner receives one update per frame
            // until arrival.
            needSendUpdate = true;
        }
    }

    public void SetDestination(Vector2 destinationIn)
    {
        // Unity's normalized gives a zero vector for a near-zero difference, so a destination on
        // the current position fails the check below and leaves the movement state unchanged.
        var tempVect = (destinationIn - position).normalized * 1f;

        if (tempVect.magnitude > Single.Epsilon)
        {
            enroute = true;
            destination = destinationIn;
            velocity = tempVect;

            needSendUpdate = true;
        }
        else
        {
            Debug.Log("New destination too close to position, doing nothing.");
        }
    }

    public void StopMoving()
    {
        enroute = false;
        velocity = Vector2.zero;
        // Destination is reset to zero, and the enroute flag is what tells clients that it carries
        // no meaning.
        destination = Vector2.zero;

        needSendUpdate = true;
    }

    public void Logout()
    {
        // The record stays in the server's list with its guid, so the same username and password
        // can log in again later.
        owner = null;
    }

    /// <summary>
    /// The next coin time moves forward from the previous scheduled time, not from the current
    /// time, so after a scheduled time T it becomes T plus the interval.
    /// </summary>
    public void GetCoins()
    {
        coin += 50;
        timeForNextCoin = timeForNextCoin.Add(GameState.Player_TimeBetweenRegularCoins);

        needSendUpdate = true;
    }

    public void PurchaseTroops(int troopIndex, int troopCount)
    {
        // Example: a troop costing 10 bought 5 times costs 50; with 40 coins nothing changes and
        // no update is flagged.
        var totalCost = GameState.PossibleTroops[troopIndex].CostToPurchase * troopCount;
        if (totalCost <= coin)
        {
            coin -= totalCost;

            troopCounts[troopIndex] += troopCount;

            needSendUpdate = true;
        }
    }

    /// <summary>
    /// True only when the request is no larger than the holding for every troop type. The array
    /// must have at least PossibleTroops.Count entries.
    /// </summary>
    public bool HasTroops(int[] garrisonRequest)
    {
        for (int i = 0; i < GameState.PossibleTroops.Count; i++)
        {
            if (garrisonRequest[i] > troopCounts[i])
            {
                return false;
            }
        }

        return true;
    }

    public bool HasTroops(Army garrisonRequest)
    {
        for (int i = 0; i < GameState.PossibleTroops.Count; i++)
        {
            if (garrisonRequest[i] > troopCounts[i])
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Troop types are moved one by one, so if a later index is short, the exception comes after
    /// the earlier indexes have already moved. CreateFort calls HasTroops first so that this branch
    /// is not reached.
    /// </summary>
    public void TransferTroopsToFort(FortData fort, int[] garrisonRequest)
    {
        for (int i = 0; i < GameState.PossibleTroops.Count; i++)
        {
            var garrisonedTroops = garrisonRequest[i];
            if (garrisonedTroops <= troopCounts[i])
            {
                troopCounts[i] -= garrisonedTroops;
                // The fort's garrison is indexed by the troop object here but by int in the
                // server's reinforce code.
                fort.garrisonedTroops[GameState.PossibleTroops[i]] += garrisonedTroops;
            }
            else
            {
                throw new Exception("Garrison request is too large for army.");
            }
        }

        needSendUpdate = true;
    }

    public void AttackFort(FortData fort, Army troopsToAttackWith)
    {
        Debug.Log("Removing the attacking troops from the player's army.");
        // The attackers leave the army before the battle and are added back only in the outcomes
        // that return survivors.
        RemoveTroopsFromArmy(troopsToAttackWith);

        // Both sides' strengths are taken before any damage is dealt, so the two hits are
        // simultaneous.
        var fortPT = fort.GetPT();
        var playerPT = troopsToAttackWith.GetPowerToughness(true);

        fort.TakeArmyDamage(playerPT.Power);
        TakeArmyDamage(fortPT.Power, troopsToAttackWith);

        if (fort.garrisonedTroopCount > 0)
        {
            Debug.Log("Fort wins due to having troops remaining.");
            // The fort holds, and the surviving attackers return to the player's army.
            AddTroopsToArmy(troopsToAttackWith);
        }
        else if (troopsToAttackWith.TroopCount() == 0)
        {
            // Both sides are wiped out or the attackers are gone, so the lost troops are not
            // returned and the fort keeps its owner.
            Debug.Log("Fort wins due to player not having any army troops remaining with which to occupy the fort");
            Debug.Log("Fort has no troops, need to notify owner about that.");
        }
        else
        {
            Debug.Log("Player wins with superior forces! They now occupy the fort.");
            fort.owner = this;
            if (troopsToAttackWith.TroopCount() <= fort.maxTroops)
            {
                Debug.Log("Fewer troops left after attacking than can fit, so in they all go.");
                fort.garrisonedTroops = troopsToAttackWith;
            }
            else
            {
                Debug.Log(String.Format("Can only fit the first {0} of {1} troops.", fort.maxTroops, troopsToAttackWith.TroopCount()));
                // Whatever is left in troopsToAttackWith after the extraction is the overflow
                // added back to the player's army.
                fort.garrisonedTroops = troopsToAttackWith.ExtractArmy(fort.maxTroops, false, false);
                Debug.Log(String.Format("Player gets back {0} troops.", troopsToAttackWith.TroopCount()));
                AddTroopsToArmy(troopsToAttackWith);
            }
        }

        needSendUpdate = true;
    }

    /// <summary>
    /// Spends power on units in GameState.TroopsByAttackPower order, changing the given army in
    /// place. Each kill costs that unit's Toughness. When the remaining power is below the current
    /// unit's toughness, power drops to zero and does not carry over to later types. Example: power
    /// 7 against three units of toughness 3 kills two (7→4→1); 1 is less than 3, so one unit
    /// survives.
    /// </summary>
    public void TakeArmyDamage(int power, Army attackingTroopDictionary)
    {
        var orderedTroops = GameState.TroopsByAttackPower;

        var attackIndex = 0;

        Debug.Log(String.Format("Player army is taking {0} points of army damage.", power));

        while (power > 0 && attackingTroopDictionary.TroopCount() > 0)
        {
            var attackingTroop = orderedTroops[attackIndex];

            Debug.Log(String.Format("Toughness of {3} is {0}, unit attack power is {1}, army has {2} of them attacking",
                attackingTroop.AttackingStats.Toughness,
                attackingTroop.AttackingPowerPerCost,
                attackingTroopDictionary[attackingTroop],
                attackingTroop.Name));

            while (power > 0 && attackingTroopDictionary[attackingTroop] > 0)
            {
                if (power >= attackingTroop.AttackingStats.Toughness)
                {
                    power = power - attackingTroop.AttackingStats.Toughness;
                    attackingTroopDictionary[attackingTroop]--;

                    Debug.Log(String.Format("Player lost 1 {0}, remaining power is {1}", attackingTroop.Name, power));
                }
                else
                {
                    power = 0;
                }
            }

            // The outer loop ends once the army is empty, and attackIndex advances one troop type
            // per pass.
            attackIndex++;
        }

        Debug.Log(String.Format("Player army done taking damage, remaining power is {0}, troop count is {1}", power, attackingTroopDictionary.TroopCount()));
    }

    public void RemoveTroopsFromArmy(Army troopsToRemove)
    {
        troopCounts.SubtractArmy(troopsToRemove);
    }

    public void AddTroopsToArmy(Army troopsToAdd)
    {
        troopCounts.AddArmy(troopsToAdd);
    }
}

/// <summary>
/// Public view of a player, streamed to every client.
/// </summary>
public struct PlayerPublicData
{
    public string username;
    public Vector2 position;
    public bool loggedIn;

    public static PlayerPublicData Empty
    {
        get
        {
            // An infinite position marks 'no position', and loggedIn is left at its default of
            // false.
            return new PlayerPublicData { position = new Vector2(float.PositiveInfinity, float.PositiveInfinity), username = string.Empty };
        }
    }

    /// <summary>
    /// The write order must match the read order in Deserialize exactly.
    /// </summary>
    public void Serialize(PhotonStream stream)
    {
        stream.SendNext(username);
        stream.SendNext(position);
        stream.SendNext(loggedIn);
    }

    public static PlayerPublicData Deserialize(PhotonStream stream)
    {
        // Declared without new, so all three fields must be assigned before the struct can be
        // returned.
        PlayerPublicData structInstance;
        structInstance.username = (string)stream.ReceiveNext();
        structInstance.position = (Vector2)stream.ReceiveNext();
        structInstance.loggedIn = (bool)stream.ReceiveNext();

        return structInstance;
    }
}

public struct PlayerDataLoggedIn
{
    /// <summary>
    /// Must equal the number of placeholders in ToSend's format string, or FromString rejects the
    /// data.
    /// </summary>
    const int BasicDataCount = 6;

    public string username;
    public Vector2 position;
    public bool enroute;
    public Vector2 destination;
    public int coin;
    public DateTime timeForNextCoin;
    public Army troops;

    public int troopCount { get { return troops.TroopCount(); } }

    public static PlayerDataLoggedIn Empty
    {
        get
        {
            return new PlayerDataLoggedIn 
            { 
                username = String.Empty, 
                position = new Vector2(float.PositiveInfinity, float.PositiveInfinity), 
                destination = Vector2.zero, 
                timeForNextCoin = DateTime.MinValue, 
                troops = Army.Create()
            };
        }
    }

    /// <summary>
    /// Reverses ToSend. A username containing a newline adds an extra part, and the count check
    /// then throws.
    /// </summary>
    public static PlayerDataLoggedIn FromString(String basicData, String troopData)
    {
        var parsedBasicData = basicData.Split('\n');
        if (parsedBasicData.Length != BasicDataCount)
        {
            throw new Exception(String.Format("PlayerDataLoggedIn data formed incorrectly. Parts = {0}", parsedBasicData.Length));
        }

        var structInstance = PlayerDataLoggedIn.Empty;
        structInstance.username = parsedBasicData[0];
        structInstance.position = Parser.Vector2(parsedBasicData[1]);
        structInstance.enroute = bool.Parse(parsedBasicData[2]);
        structInstance.destination = Parser.Vector2(parsedBasicData[3]);
        structInstance.coin = int.Parse(parsedBasicData[4]);
        structInstance.timeForNextCoin = DateTime.Parse(parsedBasicData[5]);

        var parsedTroopData = troopData.Split('\n');
        // Both ends must share the same troop list, because the number of lines has to match
        // PossibleTroops.Count.
        if (parsedTroopData.Length != GameState.PossibleTroops.Count)
        {
            throw new Exception(String.Format("Troop data count ({0}) doesn't match GameState ({1})", parsedTroopData.Length, GameState.PossibleTroops.Count));
        }
        else
        {
            for (int i = 0; i < GameState.PossibleTroops.Count; i++)
            {
                structInstance.troops[i] = int.Parse(parsedTroopData[i]);
            }
        }

        return structInstance;
    }

    public void ToSend(out String basicData, out String troopData)
    {
        // Vectors are written with three decimals, so positions lose precision past 0.001 when
        // sent.
        basicData = String.Format("{0}\n{1}\n{2}\n{3}\n{4}\n{5}",
            username,
            position.ToString("F3"),
            enroute.ToString(),
            destination.ToString("F3"),
            coin,
            timeForNextCoin.ToString());

        var troopStringBuilder = new StringBuilder();
        for (int i = 0; i < GameState.PossibleTroops.Count; i++)
        {
            troopStringBuilder.Append(troops[i]);
            // No newline is added after the last count, because a trailing newline would make
            // Split return an extra empty entry and fail FromString's count check.
            if (i < GameState.PossibleTroops.Count - 1)
            {
                troopStringBuilder.Append('\n');
            }
        }
        troopData = troopStringBuilder.ToString();
    }
}
