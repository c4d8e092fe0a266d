/*
 * Checks the game's rules in this process, without the network: Army counts and extraction,
 * battles between PlayerData and FortData, the text form of logged-in data, GameState's bounds and
 * fort search, and the server's refusals called directly. GameState and Server sit on inactive
 * objects, which Engine's frame loop skips, so frames that JobTests steps in the same run don't
 * drive them. Refusals are read from what Debug.Log writes to standard error.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;
using Xunit;

public class ArmyTests
{
	[Fact]
	public void CountsAndTheirLimits()
	{
		// {2,1,0} plus {1,0,4} is {3,1,4}; minus {3,0,1} it is {0,1,3}: four troops, three of them
		// at index 2.
		Army army = Army.Create(new int[] { 2, 1, 0 });
		army.AddArmy(Army.Create(new int[] { 1, 0, 4 }));
		army.SubtractArmy(Army.Create(new int[] { 3, 0, 1 }));
		Assert.Equal(4, army.TroopCount());
		Assert.Equal(3, army[GameState.PossibleTroops[2]]);
		// Two counts for three troop kinds throw.
		Assert.Throws<Exception>(() => Army.Create(new int[] { 1, 2 }));
		// Taking a militia from none throws, and the unchanged count shows the failed subtraction
		// left the army as it was.
		Assert.Throws<Exception>(() => army.SubtractArmy(Army.Create(new int[] { 1, 0, 0 })));
		Assert.Equal(4, army.TroopCount());
	}

	[Fact]
	public void ExtractArmyTakesTheBestFirstUpToItsLimit()
	{
		Army army = Army.Create(new int[] { 5, 5, 5 });
		// From {5,5,5}, six attackers take all five of index 1 and one of index 2.
		Army attackers = army.ExtractArmy(6, true, true);
		// Seven defenders then come from the {5,0,4} left: five of index 0 and two of index 2,
		// which leaves two.
		Army garrison = army.ExtractArmy(7, false, false);
		//attack power per cost: archers, then knights, then militia
		Assert.Equal(new int[] { 0, 5, 1 }, new int[] { attackers[0], attackers[1], attackers[2] });
		//toughness per cost: militia, then archers, then knights
		Assert.Equal(new int[] { 5, 0, 2 }, new int[] { garrison[0], garrison[1], garrison[2] });
		Assert.Equal(2, army.TroopCount());
	}
}

public class BattleTests
{
	/// <summary>
	/// These are fields, so xUnit's new instance per test gives each test fresh players.
	/// </summary>
	PlayerData defender = PlayerData.Create("defender", "secret", null);
	PlayerData attacker = PlayerData.Create("attacker", "secret", null);

	FortData Fort(params int[] garrison)
	{
		// Each fort starts at the origin with the starting size, owned by defender; its garrison
		// is then replaced.
		FortData fort = FortData.Create(Vector2.zero, GameState.Fort_StartingDimensions, defender);
		fort.garrisonedTroops = Army.Create(garrison);
		return fort;
	}

	// The fort's militia take the damage first: the archer holds.
	[Fact]
	public void FortHolds()
	{
		// After the fight, the garrison is the lone archer and the attacker has no troops left.
		FortData fort = Fort(1, 1, 0);
		// Before each attack, the attacker is given exactly the troops it sends.
		attacker.troopCounts = Army.Create(new int[] { 0, 1, 0 });
		attacker.AttackFort(fort, Army.Create(new int[] { 0, 1, 0 }));
		Assert.Same(defender, fort.owner);
		Assert.Equal(1, fort.garrisonedTroops[1]);
		Assert.Equal(1, fort.garrisonedTroopCount);
		Assert.Equal(0, attacker.troopCounts.TroopCount());

		//the archer holds again, and the militia that live through it go back to the army
		attacker.troopCounts = Army.Create(new int[] { 2, 0, 0 });
		attacker.AttackFort(fort, Army.Create(new int[] { 2, 0, 0 }));
		Assert.Same(defender, fort.owner);
		Assert.Equal(1, attacker.troopCounts[0]);
	}

	[Fact]
	public void AttackerOccupiesAndKeepsWhatDoesNotFit()
	{
		FortData fort = Fort(1, 0, 0);
		attacker.troopCounts = Army.Create(new int[] { 0, 12, 0 });
		// Twelve archers attack one militia: the fort changes hands and fills to
		// Fort_StartingMaxTroops, and the two archers over that stay with the attacker.
		attacker.AttackFort(fort, Army.Create(new int[] { 0, 12, 0 }));
		Assert.Same(attacker, fort.owner);
		Assert.Equal(GameState.Fort_StartingMaxTroops, fort.garrisonedTroops[1]);
		Assert.Equal(2, attacker.troopCounts[1]);
	}
}

public class DataTests
{
	[Fact]
	public void LoggedInDataRoundTrip()
	{
		// Every field set here is compared after the round trip.
		PlayerDataLoggedIn data = PlayerDataLoggedIn.Empty;
		data.username = "ann";
		data.position = new Vector2(1.25f, -3.5f);
		data.enroute = true;
		data.destination = new Vector2(-9.125f, 0f);
		data.coin = 70;
		data.timeForNextCoin = new DateTime(2026, 12, 11, 1, 2, 3);
		data.troops = Army.Create(new int[] { 1, 2, 3 });
		string basicData, troopData;
		// ToSend splits the data into two strings: the basic fields and the troop counts.
		data.ToSend(out basicData, out troopData);

		PlayerDataLoggedIn back = PlayerDataLoggedIn.FromString(basicData, troopData);
		// A troopCount of 6 is the sum of 1, 2 and 3.
		Assert.Equal(new object[] { "ann", data.position, true, data.destination, 70, data.timeForNextCoin, 6, 3 },
			new object[] { back.username, back.position, back.enroute, back.destination, back.coin, back.timeForNextCoin, back.troopCount, back.troops[2] });
		// Basic data cut to two lines throws.
		Assert.Throws<Exception>(() => PlayerDataLoggedIn.FromString("ann\n(1.000, 2.000)", troopData));
		Assert.Throws<Exception>(() => PlayerDataLoggedIn.FromString(basicData, "1\n2"));
		// The Replace target must match how ToSend writes the position, with three decimals.
		// Otherwise nothing would change and no exception would come.
		Assert.Throws<FormatException>(() => PlayerDataLoggedIn.FromString(basicData.Replace("(1.250, -3.500)", "(1.250)"), troopData));
	}

	[Fact]
	public void TroopCountsAsText()
	{
		// Troop counts as comma-separated text, both ways.
		Assert.Equal("3,0,12", Parser.IntArrayToString(new int[] { 3, 0, 12 }));
		Assert.Equal(new int[] { 3, 0, 12 }, Parser.StringToIntArray("3,0,12"));
	}
}

public class GameStateTests
{
	[Fact]
	public void Bounds()
	{
		GameState state = new GameObject("rules").AddComponent<GameState>();
		// Deactivated, so Engine's frame loop, which runs behaviours only on active objects,
		// leaves it alone.
		state.gameObject.SetActive(false);
		// MaxBounds itself counts as in bounds; a tenth of a unit below MinBounds.y is out.
		Assert.True(state.IsInBounds(GameState.MaxBounds));
		Assert.False(state.IsInBounds(new Vector2(0f, GameState.MinBounds.y - 0.1f)));
		// Clamping moves only the coordinate that is out of bounds.
		Assert.Equal(new Vector2(GameState.MaxBounds.x, 1f), GameState.ClampInBounds(new Vector2(GameState.MaxBounds.x + 5f, 1f)));
		// A hundred random points all land on the map.
		for (int i = 0; i < 100; i++)
		{
			Assert.True(state.IsInBounds(GameState.RandomPointOnMap()));
		}
	}

	[Fact]
	public void NearbyFortsByOwnerAndDistance()
	{
		GameState state = new GameObject("rules").AddComponent<GameState>();
		state.gameObject.SetActive(false);
		PlayerData ann = PlayerData.Create("ann", "secret", null);
		PlayerData bob = PlayerData.Create("bob", "secret", null);
		// ann's fort is at the origin; bob's are at (1, 1), about 1.41 away, and at (5, 0), 5
		// away.
		state.TakeFortList(new List<FortPublicData> {
			FortData.Create(new Vector2(0f, 0f), GameState.Fort_StartingDimensions, ann).GetPublicData(),
			FortData.Create(new Vector2(1f, 1f), GameState.Fort_StartingDimensions, bob).GetPublicData(),
			FortData.Create(new Vector2(5f, 0f), GameState.Fort_StartingDimensions, bob).GetPublicData()
		});
		// Radius 2 with true keeps only bob's fort in range: (1, 1).
		FortPublicData[] bobs = state.GetNearbyForts(Vector2.zero, 2f, "bob", true);
		Assert.Equal(new Vector2(1f, 1f), Assert.Single(bobs).position);
		// false turns the search to forts bob doesn't own, which leaves ann's.
		Assert.Equal("ann", Assert.Single(state.GetNearbyForts(Vector2.zero, 2f, "bob", false)).ownerName);
		// Radius 5 includes the fort exactly 5 away, so both of bob's forts count.
		Assert.Equal(2, state.GetNearbyForts(Vector2.zero, 5f, "bob", true).Length);
	}
}

// The server's refusals, on a Server of this process that is out of the frame loop.
public class ServerRefusalTests
{
	/// <summary>
	/// Shared by all tests of the class, so state persists between tests and each test uses a new
	/// player.
	/// </summary>
	static Server server;
	readonly PhotonMessageInfo info;
	readonly PlayerData player;

	public ServerRefusalTests()
	{
		if (server == null)
		{
			// The bridge stays inactive. The server object is switched on and then off, which
			// leaves it outside the frame loop.
			GameObject bridge = new GameObject("Bridge");
			bridge.SetActive(false);
			bridge.AddComponent<PhotonView>();
			GameObject serverObject = new GameObject("Server");
			server = serverObject.AddComponent<Server>();
			server.bridge = bridge.AddComponent<ClientServerBridge>();
			serverObject.SetActive(true);
			serverObject.SetActive(false);
		}
		// Makes a name unique to each test, since the shared server keeps its players between
		// tests.
		string name = "p" + Guid.NewGuid().ToString("N").Substring(0, 8);
		info = new PhotonMessageInfo(new PhotonPlayer(false, 99, name), 0, null);
		// Logging in an unknown name creates the player; the test then finds it in the server's
		// private playerData list.
		server.ReceiveLogin(name, "secret", info);
		player = Private<List<PlayerData>>("playerData").Find(p => p.username == name);
		// Stops the player so the positions the tests set stay put.
		player.StopMoving();
	}

	T Private<T>(string field)
	{
		// Reads a private field by name. If the field is renamed, GetField returns null and this
		// throws.
		return (T)typeof(Server).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(server);
	}

	static string Log(Action action)
	{
		// Debug.Log writes to standard error, so swapping Console.Error captures the server's
		// messages. The finally puts it back even if the action throws.
		TextWriter error = Console.Error;
		StringWriter log = new StringWriter();
		Console.SetError(log);
		try
		{
			action();
		}
		finally
		{
			Console.SetError(error);
		}
		return log.ToString();
	}

	string CreateFort(Vector2 position, params int[] garrison)
	{
		return Log(() => server.ReceiveCreateFort(player.guid.ToString(), position, garrison, info));
	}

	[Fact]
	public void CreateFortRefusals()
	{
		// Starts with three militia at (-8, -8). The one success takes one militia and every
		// refusal takes none, so two remain at the end.
		player.position = new Vector2(-8f, -8f);
		player.troopCounts[0] = 3;
		// Two units away is too far.
		Assert.Contains("Potential fort would be too far.", CreateFort(player.position + new Vector2(2f, 0f), 1, 0, 0));
		// Asks for an archer the player doesn't have.
		Assert.Contains("Player doesn't have the troops", CreateFort(player.position, 0, 1, 0));
		Assert.Contains("Successfully made a fort.", CreateFort(player.position, 1, 0, 0));
		// Half a unit off the new fort overlaps it.
		Assert.Contains("Fort overlaps with fort at (-8.00, -8.00)", CreateFort(player.position + new Vector2(0.5f, 0.5f), 1, 0, 0));
		// With ten forts already counted, the next one is refused.
		player.fortCount = 10;
		Assert.Contains("Player has too many forts.", CreateFort(player.position + new Vector2(1f, 0f), 1, 0, 0));
		Assert.Equal(2, player.troopCounts[0]);
	}

	[Fact]
	public void ReinforceRefusals()
	{
		// Uses the opposite corner from the other test, whose fort the shared server keeps.
		player.position = new Vector2(8f, 8f);
		player.troopCounts[0] = 11;
		// Ten of the eleven militia fill the fort to capacity, leaving one with the player.
		CreateFort(player.position, 10, 0, 0);
		FortData fort = Private<List<FortData>>("fortData").Find(f => f.owner == player);
		Assert.Contains("Fort is at 10 of capacity 10, can't fit 1 more.",
			Log(() => server.ReceiveReinforceFort(player.guid, fort.guid, 0, 1, info)));
		// Removing nine leaves one in the fort and ten with the player.
		Log(() => server.ReceiveReinforceFort(player.guid, fort.guid, 0, -9, info));
		// The last troop can't leave the fort.
		Assert.Contains("Can't remove 1 troops from a fort with 1 troops.",
			Log(() => server.ReceiveReinforceFort(player.guid, fort.guid, 0, -1, info)));
		Assert.Equal(1, fort.garrisonedTroopCount);
		Assert.Equal(10, player.troopCounts[0]);
	}
}
