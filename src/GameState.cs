/*
 * Keeps the game's fixed rules and the current player and fort lists, reached through the
 * singleton, which is the first GameState to wake. On the writing side OnPhotonSerializeView sends
 * both lists; on the reading side it builds fresh lists and swaps them in whole, and
 * GetNearbyForts searches whichever list is current.
 */
using UnityEngine;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

//the rules, and the players and forts that everyone can see
public class GameState : MonoBehaviour {
	public const int Fort_StartingMaxTroops = 10;
	public const float Fort_MaxAttackDistance = 3f;
	public const float Fort_MaxReinforceDistance = 2f;
	public static readonly Vector2 Fort_StartingDimensions = new Vector2(1f, 1f);
	public static readonly System.TimeSpan Player_TimeBetweenRegularCoins = System.TimeSpan.FromDays(1);
	public static readonly Vector2 MinBounds = new Vector2(-10f, -10f);
	public static readonly Vector2 MaxBounds = new Vector2(10f, 10f);

	/// <summary>
	/// Static fields are set in the order written, so this list must stay above the two sorted
	/// copies built from it; by defending toughness per cost they come out Militia 3/10 = 0.3,
	/// Archer 4/20 = 0.2, Knight 6/40 = 0.15.
	/// </summary>
	public static readonly ReadOnlyCollection<Troop> PossibleTroops = new ReadOnlyCollection<Troop>(new Troop[] {
		new Troop { Name = "Militia", CostToPurchase = 10, AttackingStats = new Troop.PowerToughness(1, 2), DefendingStats = new Troop.PowerToughness(1, 3) },
		new Troop { Name = "Archer", CostToPurchase = 20, AttackingStats = new Troop.PowerToughness(4, 2), DefendingStats = new Troop.PowerToughness(2, 4) },
		new Troop { Name = "Knight", CostToPurchase = 40, AttackingStats = new Troop.PowerToughness(6, 8), DefendingStats = new Troop.PowerToughness(3, 6) }
	});
	//best first
	public static readonly ReadOnlyCollection<Troop> PossibleTroopsByToughness = new ReadOnlyCollection<Troop>(PossibleTroops.OrderByDescending(t => t.DefendingToughnessPerCost).ToList());
	/// <summary>
	/// Attack power per cost gives Archer 4/20 = 0.2, Knight 6/40 = 0.15, Militia 1/10 = 0.1.
	/// </summary>
	public static readonly ReadOnlyCollection<Troop> TroopsByAttackPower = new ReadOnlyCollection<Troop>(PossibleTroops.OrderByDescending(t => t.AttackingPowerPerCost).ToList());

	static readonly System.Random random = new System.Random();
	private static GameState _singleton;

	public string loggedInUserName;
	List<PlayerPublicData> players = new List<PlayerPublicData>();
	List<FortPublicData> forts = new List<FortPublicData>();

	public static GameState singleton {
		get {
			return _singleton;
		}
	}

	void Awake() {
		if (_singleton == null) {
			_singleton = this;
		} else {
			// Any later GameState destroys its whole GameObject, and every other component on that
			// object goes with it.
			Destroy(gameObject);
		}
	}

	public static Vector2 RandomPointOnMap() {
		// NextDouble lies in [0, 1), so each coordinate lands in [-10, 10); a draw of 0.25 gives
		// -10 + 0.25 * 20 = -5.
		return new Vector2(MinBounds.x + (float)random.NextDouble() * (MaxBounds.x - MinBounds.x),
		                   MinBounds.y + (float)random.NextDouble() * (MaxBounds.y - MinBounds.y));
	}

	public static Vector2 ClampInBounds(Vector2 point) {
		return new Vector2(Mathf.Clamp(point.x, MinBounds.x, MaxBounds.x), Mathf.Clamp(point.y, MinBounds.y, MaxBounds.y));
	}

	public bool IsInBounds(Vector2 point) {
		return point.x >= MinBounds.x && point.x <= MaxBounds.x && point.y >= MinBounds.y && point.y <= MaxBounds.y;
	}

	public void TakePlayerList(List<PlayerPublicData> playerList) {
		// Both Take methods keep the caller's list itself, not a copy.
		players = playerList;
	}

	public void TakeFortList(List<FortPublicData> fortList) {
		forts = fortList;
	}

	//the forts within maxDistance that username owns, or that it doesn't
	public FortPublicData[] GetNearbyForts(Vector2 position, float maxDistance, string username, bool owned) {
		List<FortPublicData> nearbyForts = new List<FortPublicData>();
		foreach (FortPublicData fort in forts) {
			// Distance is straight-line and inclusive, so a fort at (3, 4) is kept for position
			// (0, 0) and maxDistance 5; owner names compare ordinally, case included.
			if ((fort.position - position).magnitude <= maxDistance && fort.ownerName.Equals(username) == owned) {
				nearbyForts.Add(fort);
			}
		}
		return nearbyForts.ToArray();
	}

	//the server writes what it holds, the clients read it
	void OnPhotonSerializeView(PhotonStream stream, PhotonMessageInfo info) {
		if (stream.isWriting) {
			stream.SendNext(players.Count);
			foreach (PlayerPublicData player in players) {
				player.Serialize(stream);
			}
			stream.SendNext(forts.Count);
			foreach (FortPublicData fort in forts) {
				fort.Serialize(stream);
			}
		} else {
			List<PlayerPublicData> playerList = new List<PlayerPublicData>();
			// Each count is read first and counted down to zero, matching the write order: player
			// count, players, fort count, forts.
			for (int i = (int)stream.ReceiveNext(); i > 0; --i) {
				playerList.Add(PlayerPublicData.Deserialize(stream));
			}
			List<FortPublicData> fortList = new List<FortPublicData>();
			for (int i = (int)stream.ReceiveNext(); i > 0; --i) {
				fortList.Add(FortPublicData.Deserialize(stream));
			}
			// Both lists are swapped in only after every entry is read, so a read that throws
			// leaves the old lists in place.
			TakePlayerList(playerList);
			TakeFortList(fortList);
		}
	}
}
