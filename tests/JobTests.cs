/*
 * Runs one job per test through the client's terminal GUI: typed lines and presses go to the
 * client scene that Game built and steps in this process, against a fresh server child each time.
 * The server answers over the network, so every wait for it polls with Step on PlayerInfo,
 * GameState or the screen text instead of asserting at once. The helpers find controls by their
 * labels, so the tests follow the GUI's wording.
 */
using System;
using System.Diagnostics;
using UnityEngine;
using Xunit;

// One test for each job, through the client's terminal GUI against the game's server.
public class JobTests : Game
{
	/// <summary>
	/// Returns the client player's own forts within Fort_MaxReinforceDistance of where it stands.
	/// The last argument, true, selects forts owned by the given name, as GameStateTests shows.
	/// </summary>
	static FortPublicData[] MyForts()
	{
		return GameState.singleton.GetNearbyForts(client.PlayerInfo.position, GameState.Fort_MaxReinforceDistance, client.PlayerInfo.username, true);
	}

	/// <summary>
	/// Login only types and presses, so this waits until the server's answer has logged the client
	/// in under that very name.
	/// </summary>
	static void LoginAs(string name)
	{
		Login(name, "secret");
		Step(() => client.IsLoggedIn && client.PlayerInfo.username == name);
	}

	/// <summary>
	/// The client is shared by every test in the run, so this presses the toggle only while showGUI
	/// is false, whatever state an earlier test left.
	/// </summary>
	static void ShowDebugSpew()
	{
		if (!client.showGUI)
		{
			Press("Show Debug Spew");
		}
	}

	/// <summary>
	/// Returns the text from the heading on. A missing heading gives IndexOf -1, and Substring(-1)
	/// then throws, which fails the test.
	/// </summary>
	static string Section(string screen, string heading)
	{
		return screen.Substring(screen.IndexOf(heading));
	}

	// Buys with the client's own call, and waits for the server's word.
	static void Buy(int troopIndex, int count)
	{
		// Buys one at a time: the next purchase starts only once the count has risen by one and no
		// purchase is in flight. The starting count is read anew each round.
		for (int i = 0; i < count; i++)
		{
			int before = client.PlayerInfo.troops[troopIndex];
			client.PurchaseTroops(troopIndex, 1);
			Step(() => client.PlayerInfo.troops[troopIndex] == before + 1 && !client.PurchaseInProgress);
		}
	}

	[Fact]
	public void ServerMakesItsRoomAndANewPlayerLogsIn()
	{
		Assert.Contains("Connected to master, making a room.", server.log);
		Login("newbie", "secret");
		// Checked right after Login's two frames, while the request is still pending and the
		// button is disabled.
		Assert.Contains("Message: Logging in.", Engine.screen);
		Assert.Contains("<Login> (disabled)", Engine.screen);
		Step(() => client.IsLoggedIn && Engine.screen.Contains("Logged in as newbie"));
		// A new player starts with 100 coins; ScavengeForCoins and BuyTroopsWhileTheCoinsLast
		// count from that.
		Step(() => Engine.screen.Contains("Coin(s): 100") && Engine.screen.Contains("Position: ("));
		server.WaitFor(() => server.log.Contains("Unable to log in newbie, let's try creating this player.") && server.log.Contains("Sending back a successful login."));
	}

	[Fact]
	public void ExistingPlayerLogsInWithItsPasswordOnly()
	{
		// Each of these three attempts is refused with a message and leaves loggingIn false.
		Login("host", "secret");
		Assert.Contains("Message: Invalid user name, pick another.", Engine.screen);
		Login("ab", "secret");
		Assert.Contains("Message: Player name must be longer than 3 characters", Engine.screen);
		Login("carol", "ab");
		Assert.Contains("Message: Password must be longer than 3 characters.", Engine.screen);
		Assert.False(client.loggingIn);

		LoginAs("carol");
		Press("<Logout>");
		Step(() => !client.IsLoggedIn && Engine.screen.Contains("<Login>"));
		ShowDebugSpew();
		// The failure reason names player creation, which is the server's fallback seen in the
		// first test's log.
		Login("carol", "wrong");
		Step(() => Engine.screen.Contains("We failed to log in :( Reason: Unable to create player.") && !client.loggingIn);
		Assert.False(client.IsLoggedIn);
		LoginAs("carol");
	}

	[Fact]
	public void SetDestinationFromTheMapMenuThenStop()
	{
		LoginAs("walker");
		Vector2 destination = new Vector2(5f, -5f);
		// Clicks at three quarters of the width and a quarter of the height. GameStateGui maps
		// that point to the map position that the menu entry names.
		Enter(string.Format("mouse 1 {0} {1}", Screen.width * 0.75f, Screen.height * 0.25f));
		// The menu entry is searched for after the <Logout> line.
		Press("Set Destination to (5.00, -5.00)", "<Logout>");
		Step(() => client.PlayerInfo.enroute && client.PlayerInfo.destination.Equals(destination));
		float distance = (destination - client.PlayerInfo.position).magnitude;
		// The wait ends when the player is half a unit closer or has already arrived, so a short
		// trip still ends it.
		Step(() => (destination - client.PlayerInfo.position).magnitude < distance - 0.5f || !client.PlayerInfo.enroute);

		Press("<Stop Moving>", "Actions");
		Step(() => !client.PlayerInfo.enroute);
		Vector2 stopped = client.PlayerInfo.position;
		Stopwatch wait = Stopwatch.StartNew();
		// Steps half a second of frames after stopping; the position must not change during them.
		Step(() => wait.ElapsedMilliseconds > 500);
		Assert.Contains("No destination set.", Engine.screen);
		Assert.Equal(stopped, client.PlayerInfo.position);
	}

	[Fact]
	public void ScavengeForCoins()
	{
		LoginAs("scavenger");
		DateTime next = client.PlayerInfo.timeForNextCoin;
		Press("<Scavenge for coins>");
		// Scavenging takes the new player's 100 coins to 150.
		Step(() => client.PlayerInfo.coin == 150);
		// The next coin time moves on by exactly one interval from its old value, not from the
		// present time.
		Assert.Equal(next + GameState.Player_TimeBetweenRegularCoins, client.PlayerInfo.timeForNextCoin);
		Step(() => Engine.screen.Contains("<Scavenge for coins> (disabled)"));
	}

	[Fact]
	public void BuyTroopsWhileTheCoinsLast()
	{
		LoginAs("buyer");
		for (int knights = 1; knights <= 2; knights++)
		{
			// Each knight costs 40, so two knights take 100 coins down to 20, below the price.
			Press("<Buy 1 for 40 coin(s)>");
			Step(() => client.PlayerInfo.troops[2] == knights && !client.PurchaseInProgress);
		}
		Assert.Equal(20, client.PlayerInfo.coin);
		Step(() => Engine.screen.Contains("<Buy 1 for 40 coin(s)> (disabled)"));
		// Calls past the disabled button, so the server must refuse: coins stay at 20 and knights
		// at two.
		client.PurchaseTroops(2, 1);
		Step(() => !client.PurchaseInProgress);
		Step(() => Engine.screen.Contains("Coin(s): 20"));
		Assert.Equal(2, client.PlayerInfo.troops[2]);
	}

	[Fact]
	public void CreateAFortWithAGarrison()
	{
		LoginAs("builder");
		// Stopping keeps the position that both the fort and MyForts use from drifting.
		Press("<Stop Moving>");
		Buy(0, 2);
		Press("<+>", "Troops to garrison");
		Press("<+>", "Troops to garrison");
		// Two presses under Troops to garrison queue both militia.
		Step(() => Engine.screen.Contains("2 of 10 garrison slots to be filled"));
		Press("Create Fort at");
		Step(() => MyForts().Length == 1 && client.PlayerInfo.troops[0] == 0);
		Assert.Equal(2, MyForts()[0].garrisonedTroops[0]);
		Assert.Contains("Militia: 2", Section(Engine.screen, "Fort Reinforcement"));
	}

	[Fact]
	public void ReinforceAFort()
	{
		LoginAs("keeper");
		client.StopMoving();
		Buy(0, 2);
		Buy(1, 1);
		// The setup goes through the client's own calls, so only reinforcement goes through the
		// GUI.
		client.CreateFort(new int[] { 2, 0, 0 });
		Step(() => MyForts().Length == 1);

		// Under Fort Reinforcement, the + after the Archer line moves the player's one archer into
		// the fort. The - after the Militia line moves one militia back.
		Press("<+>", "Fort Reinforcement", "Archer");
		Step(() => MyForts()[0].garrisonedTroops[1] == 1 && client.PlayerInfo.troops[1] == 0);
		Press("<->", "Fort Reinforcement", "Militia");
		Step(() => MyForts()[0].garrisonedTroops[0] == 1 && client.PlayerInfo.troops[0] == 1);
	}

	// A second player, in a process of its own, builds a fort with one militia; two archers take it.
	[Fact]
	public void SecondPlayerAttacksTheFort()
	{
		// The defender is a second client process; pressing Buy 1 for 10 coin(s) gets it one
		// militia.
		using (Child defender = new Child(""))
		{
			defender.Login("defender");
			defender.Press("<Stop Moving>");
			defender.Press("<Buy 1 for 10 coin(s)>");
			defender.WaitFor(() => defender.screen.Contains("Militia: 1  "));
			defender.Press("<+>", "Troops to garrison");
			defender.WaitFor(() => defender.screen.Contains("1 of 10 garrison slots"));
			defender.Press("Create Fort at");
			defender.WaitFor(() => Section(defender.screen, "Fort Reinforcement").Contains("Militia: 1"));

			LoginAs("attacker");
			Buy(1, 2);
			// Waits until the defender's fort has reached this client's GameState.
			Step(() => GameState.singleton.GetNearbyForts(Vector2.zero, 100f, "defender", true).Length == 1);
			Vector2 fort = GameState.singleton.GetNearbyForts(Vector2.zero, 100f, "defender", true)[0].position;
			// The first slider after Actions takes x, and the one after the x = line takes y. R
			// formatting keeps each float exact through text.
			Enter(Control(Engine.screen, "slider", "Actions") + " " + fort.x.ToString("R"));
			Enter(Control(Engine.screen, "slider", "Actions", "x =") + " " + fort.y.ToString("R"));
			Press("Set Destination to");
			// Allows up to 40 seconds for the walk to the fort.
			Step(() => Engine.screen.Contains("Owner: defender"), 40);
			Enter(Control(Engine.screen, "|Attack}") + " Attack");
			Press("<+>", "Troops to attack", "Archer");
			Press("<+>", "Troops to attack", "Archer");
			Press("<Attack this fort>");
			// Two archers attack one militia: the fort becomes the client's, with both archers in
			// it.
			Step(() => MyForts().Length == 1 && !client.AttackInProgress);
			Assert.Equal(2, MyForts()[0].garrisonedTroops[1]);
			// The defender's screen shows the new owner and no fort of its own left.
			defender.WaitFor(() => defender.screen.Contains("Owner: attacker") && !Section(defender.screen, "Fort Reinforcement").Contains("Position:"));
		}
	}

	[Fact]
	public void LogoutAndLeaving()
	{
		LoginAs("leaver");
		Press("<Logout>");
		Step(() => Engine.screen.Contains("<Login>") && Engine.screen.Contains("Message: Logged out."));
		// Logging out empties control 2, the name field.
		Assert.Contains("Name:  [2] \"\"", Engine.screen);
		server.WaitFor(() => server.log.Contains("Received a logout call from leaver."));

		// Disposing kills quitter's process without a logout, which the server notes in its log.
		using (Child other = new Child(""))
		{
			other.Login("quitter");
		}
		server.WaitFor(() => server.log.Contains("quitter didn't log out before they left! How rude."));
	}

	[Fact]
	public void NoPhotonServerThenTryAgain()
	{
		string photon = Environment.GetEnvironmentVariable("PHOTON_SERVER");
		// Port 0 picks a free port. Stopping the listener leaves nothing listening there, so
		// connecting fails.
		System.Net.Sockets.TcpListener closed = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
		closed.Start();
		Environment.SetEnvironmentVariable("PHOTON_SERVER", closed.LocalEndpoint.ToString());
		closed.Stop();
		try
		{
			ShowDebugSpew();
			Login("lonely", "secret");
			Step(() => Engine.screen.Contains("Failed to connect. Cause: ExceptionOnConnect") && !Engine.screen.Contains("(disabled)"));
		}
		finally
		{
			Environment.SetEnvironmentVariable("PHOTON_SERVER", photon);
		}
		// Presses Login again without retyping, now that the address is restored.
		Press("<Login>");
		Step(() => client.IsLoggedIn);
	}
}
