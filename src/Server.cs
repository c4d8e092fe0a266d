/*
 * Runs the authoritative host in a Photon room. It owns every PlayerData and FortData and applies
 * client requests arriving through the public Receive methods. Replies and private player state go
 * back through the ClientServerBridge. Requests name a player by guid and are applied only when
 * the sender is the player's current owner. Each frame every player is advanced, and then public
 * snapshots of players and forts are handed to GameState. Awake sets the singleton, Start
 * connects, and OnConnectedToMaster creates the room.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using ExitGames.Client.Photon;
using System;

[RequireComponent(typeof(PhotonView))]
public class Server : Photon.MonoBehaviour
{
    #region Fields

    /// <summary>
    /// Room property key under which OnConnectedToMaster stores the host's player name.
    /// </summary>
    public const string HostNameKey = "hostName";

    /// <summary>
    /// Cap on the on-screen message log; AddMessage discards the oldest entries beyond it.
    /// </summary>
    private const int messageListSize = 10;

    private static Server _singleton;

    List<PlayerData> playerData;
    List<FortData> fortData;

    List<string> uiMessages;

    /// <summary>
    /// Every reply to a client goes through this bridge.
    /// </summary>
    public ClientServerBridge bridge;

    #endregion


    #region Properties

    public static Server singleton
    {
        get
        {
            return _singleton;
        }
    }

    #endregion


    #region MonoBehaviour Callbacks

    /// <summary>
    /// The first instance becomes the singleton and builds its lists. Any later instance destroys
    /// its own GameObject, so Initialize runs exactly once.
    /// </summary>
    private void Awake()
    {
        if (_singleton == null)
        {
            _singleton = this;
            Initialize();
        }
        else
        {
            Destroy(gameObject);
        }
    }

    private void Initialize()
    {
        playerData = new List<PlayerData>();
        fortData = new List<FortData>();

        uiMessages = new List<string>(messageListSize);
    }

    void Start()
    {
        PhotonNetwork.playerName = "host";
        PhotonNetwork.autoJoinLobby = false;

        AddMessage("Attempting to connect to Photon.");
        // The argument is the game version string, and clients connecting with a different version
        // are kept apart from this room.
        PhotonNetwork.ConnectUsingSettings("1");
    }

    /// <summary>
    /// Players are advanced before the snapshots are built, so GameState receives this frame's
    /// positions.
    /// </summary>
    void Update()
    {
        for (int i = 0; i < playerData.Count; i++)
        {
            playerData[i].Update();
        }

        GameState.singleton.TakePlayerList(GetPublicPlayerData());
        GameState.singleton.TakeFortList(GetPublicFortData());
    }

    void OnGUI()
    {
        GUILayout.Label("Server!\n");
        if (uiMessages.Count > 0)
        {
            // Reverse iteration draws the newest message at the top.
            for (int i = uiMessages.Count - 1; i >= 0; i--)
            {
                GUILayout.Label(uiMessages[i]);
            }
        }
    }

    #endregion


    #region Methods

    void AddMessage(string message)
    {
        // Trims from the front so the list holds at most messageListSize after the add. Example:
        // with 10 entries, RemoveRange(0, 1) leaves 9, and the new message brings it back to 10.
        if (uiMessages.Count >= messageListSize)
        {
            uiMessages.RemoveRange(0, uiMessages.Count - messageListSize + 1);
        }

        uiMessages.Add(message);
        Debug.Log(message);
    }

    /// <summary>
    /// Username and password must both match exactly. A wrong password also returns false, and
    /// ReceiveLogin then tries to create the player, which fails because the name is taken.
    /// </summary>
    bool Login(string username, string password, PhotonPlayer owner, out Guid myGuid)
    {
        myGuid = Guid.Empty;
        for (int i = 0; i < playerData.Count; i++)
        {
            if (playerData[i].username.Equals(username) && playerData[i].password.Equals(password))
            {
                // A second login is refused while an owner is attached; a disconnect clears the
                // owner so the player can log in again.
                if (playerData[i].owner != null)
                {
                    AddMessage("Got an attempt to log in as an already logged-in player.");
                    return false;
                }

                myGuid = playerData[i].guid;
                playerData[i].owner = owner;

                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Usernames are unique. The new player starts walking toward a random point on the map.
    /// </summary>
    bool CreatePlayerPri(string username, string password, PhotonPlayer owner, out Guid myGuid)
    {
        foreach (PlayerData player in playerData)
        {
            if (player.username.Equals(username))
            {
                // Username is already taken.
                myGuid = Guid.Empty;
                return false;
            }
        }

        var newPlayer = PlayerData.Create(username, password, owner, randomDestination: true);

        playerData.Add(newPlayer);
        myGuid = newPlayer.guid;

        return true;
    }

    // This converts the server side fort data to something that can be sent to
    // other players
    static List<FortPublicData> GetPublicFortData()
    {
        List<FortPublicData> ret = new List<FortPublicData>();

        foreach (var fort in Server.singleton.fortData)
        {
            ret.Add(fort.GetPublicData());
        }

        return ret;
    }

    static List<PlayerPublicData> GetPublicPlayerData()
    {
        List<PlayerPublicData> ret = new List<PlayerPublicData>();

        foreach (var player in Server.singleton.playerData)
        {
            ret.Add(player.PublicData());
        }

        return ret;
    }

    PlayerData GetPlayerByGuid(string guidAsString)
    {
        // The Guid constructor throws a FormatException on a malformed string before any lookup is
        // done.
        return GetPlayerByGuid(new Guid(guidAsString));
    }
    PlayerData GetPlayerByGuid(Guid playerGuid)
    {
        for (int i = 0; i < playerData.Count; i++)
        {
            if (playerData[i].guid == playerGuid)
            {
                return playerData[i];
            }
        }

        // None of the Receive handlers catch this, so an unknown guid ends the request before any
        // reply is sent.
        throw new Exception("Got a request for a non-existent player.");
    }

    /// <summary>
    /// Returns null when the Photon player has no logged-in PlayerData; only the disconnect handler
    /// uses this.
    /// </summary>
    PlayerData GetPlayerByPhotonPlayer(PhotonPlayer owner)
    {
        for (int i = 0; i < playerData.Count; i++)
        {
            if (playerData[i].owner != null && playerData[i].owner.Equals(owner))
            {
                return playerData[i];
            }
        }

        return null;
    }

    FortData GetFortByGuid(Guid fortGuid)
    {
        for (int i = 0; i < fortData.Count; i++)
        {
            if (fortData[i].guid.Equals(fortGuid))
            {
                return fortData[i];
            }
        }

        throw new Exception("Got a request for a non-existent fort.");
    }

    /// <summary>
    /// Checks run in order: fort limit, distance, troops, then overlap. Nothing is changed until
    /// all of them pass. Example: a player at (0,0) may place a fort at (1,1), about 1.41 away, but
    /// not at (1.2,1), about 1.56 away.
    /// </summary>
    bool CreateFort(PlayerData player, Vector2 potentialFortPosition, int[] garrisonCounts)
    {
        if (player.fortCount == 10)
        {
            AddMessage("Player has too many forts.");
            return false;
        }

        if ((player.position - potentialFortPosition).magnitude > 1.5f)
        {
            AddMessage("Potential fort would be too far.");
            return false;
        }

        if (!player.HasTroops(garrisonCounts))
        {
            AddMessage("Player doesn't have the troops to support the given garrison request.");
            return false;
        }

        var potentialFortDimensions = GameState.Fort_StartingDimensions;

        for (int i = 0; i < fortData.Count; i++)
        {
            if (DoesNewFortOverlap(fortData[i], potentialFortPosition, potentialFortDimensions))
            {
                AddMessage(String.Format("Fort overlaps with fort at {0}", fortData[i].position.ToString("F2")));
                return false;
            }
        }

        AddMessage("No overlaps, let's make ourselves a fort.");
        var newFort = FortData.Create(potentialFortPosition, potentialFortDimensions, player);

        fortData.Add(newFort);
        player.fortCount++;
        // HasTroops already passed above, so the transfer's exception branch is not hit here.
        player.TransferTroopsToFort(newFort, garrisonCounts);

        return true;
    }

    /// <summary>
    /// Forts are axis-aligned rectangles centred on their positions. They overlap when the centres
    /// are closer than half the summed sizes on both axes. Example: two 2x2 forts 1.5 apart on x
    /// and level on y overlap, since 1.5 &lt; 2; exactly 2 apart only touch and pass.
    /// </summary>
    bool DoesNewFortOverlap(FortData fort, Vector2 potentialFortPosition, Vector2 potentialFortDimensions)
    {
        var distBetween = potentialFortPosition - fort.position;
        var combinedExtent = (potentialFortDimensions + fort.dimensions) / 2f;

        return Mathf.Abs(distBetween.x) < combinedExtent.x && Mathf.Abs(distBetween.y) < combinedExtent.y;
    }

    #endregion


    #region Network Actions

    #region Client-onwed Events

    /// <summary>
    /// Tries an existing account first and then creation. On success the client gets its guid
    /// string, which later requests must carry, and then a full private-state snapshot.
    /// </summary>
    public void ReceiveLogin(string username, string password, PhotonMessageInfo info)
    {
        AddMessage(String.Format("Got a login for {0}. Info sender: {1}", username, info.sender.name));

        Guid myGuid;

        if (!Login(username, password, info.sender, out myGuid))
        {
            AddMessage(string.Format("Unable to log in {0}, let's try creating this player.", username));
            if (!CreatePlayerPri(username, password, info.sender, out myGuid))
            {
                AddMessage(string.Format("Unable to create player {0}.", username));
                bridge.SendLoginFailure(info.sender, "Unable to create player.");
                return;
            }
        }


        AddMessage("Sending back a successful login.");
        bridge.SendLoginSuccess(info.sender, myGuid.ToString());

        String basicData, troopData;
        // The guid was just taken from the list, so this lookup cannot throw here.
        GetPlayerByGuid(myGuid).LoggedInData().ToSend(out basicData, out troopData);
        bridge.SendSemiPublicData(info.sender, basicData, troopData);
    }

    public void ReceiveStopMoving(string guidAsString, PhotonMessageInfo info)
    {
        AddMessage(String.Format("Received a StopMoving command from {0}.", info.sender.name));
        var player = GetPlayerByGuid(guidAsString);
        // Every control handler follows this pattern: find the player by guid, lock it, refuse if
        // logged out, refuse if the sender is not the owner, and only then act.
        lock (player)
        {
            if (player.owner == null)
            {
                AddMessage("Can't control a player with a null owner.");
            }
            else if (!player.owner.Equals(info.sender))
            {
                AddMessage(String.Format("Player {0} can't control the character of player {1}.", info.sender.name, player.owner.name));
            }
            else
            {
                player.StopMoving();
            }
        }
    }

    public void ReceiveSetDestination(string guidAsString, Vector2 destination, PhotonMessageInfo info)
    {
        AddMessage(String.Format("Received a set destination command from {0}.", info.sender.name));
        var player = GetPlayerByGuid(guidAsString);
        lock (player)
        {
            if (player.owner == null)
            {
                AddMessage("Can't control a player with a null owner.");
            }
            else if (!player.owner.Equals(info.sender))
            {
                AddMessage(String.Format("Player {0} can't control the character of player {1}.", info.sender.name, player.owner.name));
            }
            else
            {
                player.SetDestination(destination);
            }
        }
    }

    public void ReceiveCreateFort(string guidAsString, Vector2 position, int[] garrisonCounts, PhotonMessageInfo info)
    {
        AddMessage(String.Format("Received a create fort call from {0}.", info.sender.name));
        var player = GetPlayerByGuid(guidAsString);
        lock (player)
        {
            if (player.owner == null)
            {
                AddMessage("Can't create a fort for a player with a null owner.");
            }
            else if (!player.owner.Equals(info.sender))
            {
                AddMessage(String.Format("Player {0} can't create a fort for player {1}.", info.sender.name, player.owner.name));
            }
            else
            {
                if (CreateFort(player, position, garrisonCounts))
                {
                    AddMessage("Successfully made a fort.");
                }
                else
                {
                    AddMessage("Failed to make a fort.");
                }
            }
        }
    }

    public void ReceiveLogout(string guidAsString, PhotonMessageInfo info)
    {
        AddMessage(String.Format("Received a logout call from {0}.", info.sender.name));
        var player = GetPlayerByGuid(guidAsString);
        lock (player)
        {
            if (player.owner == null)
            {
                AddMessage("Can't log out a player with a null owner.");
            }
            else if (!player.owner.Equals(info.sender))
            {
                AddMessage(String.Format("Player {0} can't logout for player {1}.", info.sender.name, player.owner.name));
            }
            else
            {
                player.Logout();
            }
        }
    }

    /// <summary>
    /// This handler and the ones below take a Guid directly instead of a string.
    /// </summary>
    public void ReceiveGetCoins(Guid guid, PhotonMessageInfo info)
    {
        AddMessage(String.Format("Received a GetCoins call from {0}.", info.sender.name));
        var player = GetPlayerByGuid(guid);
        lock (player)
        {
            if (player.owner == null)
            {
                AddMessage("Can't get coins for a player with a null owner.");
            }
            else if (!player.owner.Equals(info.sender))
            {
                AddMessage(String.Format("Player {0} can't get coins for player {1}.", info.sender.name, player.owner.name));
            }
            else
            {
                player.GetCoins();
            }
        }
    }

    public void ReceiveTroopPurchase(Guid guid, int troopIndex, int troopCount, PhotonMessageInfo info)
    {
        AddMessage(String.Format("Received a TroopPurchase call from {0} for {1} of troop {2}.", info.sender.name, troopCount, troopIndex));
        var player = GetPlayerByGuid(guid);
        lock (player)
        {
            if (player.owner == null)
            {
                AddMessage("Can't purchase troops for a player with a null owner.");
                // An ownership failure returns from inside the lock and sends no confirmation,
                // while a purchase refused for lack of coin still reaches the confirmation.
                return;
            }
            else if (!player.owner.Equals(info.sender))
            {
                AddMessage(String.Format("Player {0} can't purchase troops for player {1}.", info.sender.name, player.owner.name));
                return;
            }

            player.PurchaseTroops(troopIndex, troopCount);
        }
        
        bridge.SendTroopPurchaseConfirmation(info.sender);
    }

    /// <summary>
    /// Refuses attacks on the player's own fort, attacks from beyond Fort_MaxAttackDistance, and
    /// attacks with more troops than the player holds. Only then does the battle run.
    /// </summary>
    public void ReceiveAttackFort(Guid guid, Guid fortGuid, Army troopsToAttackWith, PhotonMessageInfo info)
    {
        AddMessage(String.Format("Received an AttackFort call from \"{0}\"!", info.sender.name));
        var player = GetPlayerByGuid(guid);
        lock (player)
        {
            if (player.owner == null)
            {
                AddMessage("Can't have a player with a null owner attacking forts.");
            }
            else if (!player.owner.Equals(info.sender))
            {
                AddMessage(String.Format("Player {0} can't attack forts for player {1}.", info.sender.name, player.owner.name));
            }
            else
            {
                var fort = GetFortByGuid(fortGuid);
                lock (fort)
                {
                    if (fort.owner == player)
                    {
                        AddMessage("Can't attack your own fort!");
                    }
                    else if ((fort.position - player.position).magnitude > GameState.Fort_MaxAttackDistance)
                    {
                        AddMessage(String.Format("At {0} units, the fort is too far.", (fort.position - player.position).magnitude));
                    }
                    else if (!player.HasTroops(troopsToAttackWith))
                    {
                        AddMessage("Player doesn't have the troops.");
                    }
                    else
                    {
                        AddMessage("We have a successful attack-fort call!");
                        player.AttackFort(fort, troopsToAttackWith);
                    }
                }
            }
        }

        // Sent for every outcome except an unknown player or fort guid, so the client learns that
        // the request finished, not whether it won.
        bridge.SendAttackCompletion(info.sender);
    }

    /// <summary>
    /// A positive troopCount moves troops of one type from the player into the fort, and a negative
    /// one moves them back. Example: on a fort holding 5 troops, a count of -5 is refused because
    /// it would leave 0, so a fort always keeps at least one troop.
    /// </summary>
    public void ReceiveReinforceFort(Guid playerGuid, Guid fortGuid, int troopIndex, int troopCount, PhotonMessageInfo info)
    {
        AddMessage(String.Format("Received a ReinforceFort call from \"{0}\"!", info.sender.name));

        if (troopIndex < 0)
        {
            AddMessage(String.Format("Can't have a troop index of less than 0: {0}", troopIndex));
        }
        else if (troopIndex >= GameState.PossibleTroops.Count)
        {
            AddMessage(String.Format("Troop index {0} is too high.", troopIndex));
        }
        else if (troopCount == 0)
        {
            AddMessage("Troop count is 0. This is dumb.");
        }
        else
        {
            var player = GetPlayerByGuid(playerGuid);
            lock (player)
            {
                if (player.owner == null)
                {
                    AddMessage("Can't have a player with a null owner doing stuff.");
                }
                else if (!player.owner.Equals(info.sender))
                {
                    AddMessage(String.Format("Player {0} can't do stuff for player {1}.", info.sender.name, player.owner.name));
                }
                else if (player.troopCounts[troopIndex] < troopCount)
                {
                    AddMessage(String.Format("Player {0} has {1}, not {2}, of {3}",
                        player.username,
                        player.troopCounts[troopIndex],
                        troopCount,
                        GameState.PossibleTroops[troopIndex].Name));
                }
                else
                {
                    var fort = GetFortByGuid(fortGuid);
                    lock (fort)
                    {
                        if (fort.owner != player)
                        {
                            AddMessage("Can't reinforce someone else's fort!");
                        }
                        else if (troopCount > 0 && fort.garrisonedTroopCount + troopCount > fort.maxTroops)
                        {
                            AddMessage(String.Format(
                                "Fort is at {0} of capacity {1}, can't fit {2} more.",
                                fort.garrisonedTroopCount,
                                fort.maxTroops,
                                troopCount));
                        }
                        else if (troopCount < 0 && fort.garrisonedTroops[troopIndex] + troopCount < 0)
                        {
                            AddMessage(String.Format("Can't take {0} of {1} from {2}",
                                -troopCount,
                                GameState.PossibleTroops[troopIndex].Name,
                                fort.garrisonedTroops[troopIndex]));
                        }
                        else if (troopCount < 0 && fort.garrisonedTroopCount + troopCount <= 0)
                        {
                            AddMessage(String.Format("Can't remove {0} troops from a fort with {1} troops.",
                                -troopCount,
                                fort.garrisonedTroopCount));
                        }
                        else
                        {
                            AddMessage("Reinforce call was successful!");
                            // With a negative count, subtracting adds the troops back to the
                            // player.
                            player.troopCounts[troopIndex] -= troopCount;
                            player.needSendUpdate = true;
                            fort.garrisonedTroops[troopIndex] += troopCount;
                        }
                    }
                }
            }
        }

        // Sent after every validation outcome, but not when a guid lookup throws.
        bridge.SendReinforceComplete(info.sender);
    }

    #endregion Client-owned Events

    #region Master-owned Events

    void OnConnectedToMaster()
    {
        AddMessage("Connected to master, making a room.");
        var roomProps = new ExitGames.Client.Photon.Hashtable { { HostNameKey, PhotonNetwork.playerName } };
        // Creates a visible, open room with a fixed name, a limit of 5 players and the host name
        // as a custom property.
        PhotonNetwork.CreateRoom("liveTest1", true, true, 5, roomProps, null);
    }

    #endregion Master-owned Events

    #region General Events

    void OnPhotonPlayerConnected(PhotonPlayer newPlayer)
    {
        AddMessage(string.Format("New player connected: {0}", newPlayer.name));
    }

    void OnFailedToConnectToPhoton(DisconnectCause cause)
    {
        AddMessage("Failed to connect. Cause: " + cause);
    }

    void OnJoinedRoom()
    {
        AddMessage("OnJoinedRoom() called by PUN. Now this client is in a room.");
        AddMessage(string.Format("Room name: {0}", PhotonNetwork.room.name));
    }

    void OnDisconnectedFromPhoton()
    {
        AddMessage("We are now disconnected from Photon.");
    }
    /// <summary>
    /// Clearing the owner here lets the same account log in again, because Login refuses while an
    /// owner is set.
    /// </summary>
    void OnPhotonPlayerDisconnected(PhotonPlayer leavingPlayer)
    {
        var thePlayer = GetPlayerByPhotonPlayer(leavingPlayer);
        if (thePlayer != null)
        {
            AddMessage(String.Format("{0} didn't log out before they left! How rude.", thePlayer.username));
            thePlayer.Logout();
        }
    }




    #endregion General Events

    #endregion Network Actions

}
