/*
 * Draws the player's screen with Unity's immediate-mode GUI and turns button presses into calls on
 * the Client component on the same GameObject. Before login it shows a login form and a
 * short-lived message line; after login it shows two columns of panels (player stats, troop buying
 * and army selection, attackable forts; movement, fort creation, coin scavenging, fort
 * reinforcement, logout). The GUI keeps its own per-troop selections in garrisonTroopCounts and
 * attackingTroopCounts, which are sent whole with CreateFort and AttackFort. Update opens or
 * closes a right-click context menu from mouse input, and OnGUI draws it each frame while the flag
 * is set.
 */
using UnityEngine;

[RequireComponent(typeof(Client))]
public class ClientGui : MonoBehaviour {
	//controls which panels come up, and when
	Client client;
	/// <summary>
	/// Set by Update on a right-click inside the map, read by OnGUI, cleared by the menu's move
	/// buttons or by releasing the left mouse button.
	/// </summary>
	bool showContextMenu = false;
	/// <summary>
	/// Screen pixels with the origin at the bottom left, as Input.mousePosition gives them;
	/// ShowContextMenu flips y for GUI space.
	/// </summary>
	Vector2 contextMenuPosition = Vector2.zero;

	/// <summary>
	/// Map coordinates of the last right-click, used by the menu's Set Destination button.
	/// </summary>
	Vector2 mapPosition = Vector2.zero;
	/// <summary>
	/// Menu size in pixels; the width also decides whether the menu opens to the left or right of
	/// the cursor.
	/// </summary>
	int contextMenuWidth = 200;
	int contextMenuHeight = 75;

	//login controls
	private string playerName = string.Empty;
	private string password = string.Empty;
	private string message = string.Empty;
	/// <summary>
	/// loginAreaH is added to Screen.height, so -100 makes the login area 100 pixels shorter than
	/// the screen.
	/// </summary>
	public int loginAreaX = 200;
	public int loginAreaY = 200;
	public int loginAreaW = 220;
	public int loginAreaH = -100;
	
	//top row
	public int areaX = 200;
	/// <summary>
	/// areaX is both the right edge of the left column and the left edge of the right column; areaY
	/// is the top of both columns.
	/// </summary>
	public int areaY = 100;
	public int areaW = 220;
	public int areaH = -100;
	/// <summary>
	/// Extra downward offset for both columns while client.showGUI is true.
	/// </summary>
	public int showGUIAdjust = 250;
		
	//Army stuff
	Vector2 troopScrollPosition = Vector2.zero;
	/// <summary>
	/// Indexed like GameState.PossibleTroops: how many of each troop go into the next fort.
	/// garrisonTotal is their sum as of the last time the garrison tab was drawn.
	/// </summary>
	int[] garrisonTroopCounts;
	int garrisonTotal;
	/// <summary>
	/// Same layout for the next attack; attackTroopTotal gates the Attack buttons.
	/// </summary>
	int[] attackingTroopCounts;
	int attackTroopTotal;

	/// <summary>
	/// Index into armyChoices: 0 selects the garrison array, 1 the attack array.
	/// </summary>
	int armySelectionChoice;
	string[] armyChoices = new string[]{ "Garrison", "Attack" };
	
	//Fort attacking
	Vector2 fortScrollPosition = Vector2.zero;
	
	//Fort reinforcing
	Vector2 fortReinforceScrollPosition = Vector2.zero;

	//movement things
	float horizontalDestPos;
	/// <summary>
	/// Slider values for the manual destination, zeroed on each login.
	/// </summary>
	float verticalDestPos;

	//error reporting, just a few seconds
	float timeToShowMessage;
    
    
    
    /// <summary>
    /// The arrays must be sized before Reset runs, because Reset writes into every slot.
    /// </summary>
    void Start() {
		
		client = gameObject.GetComponent<Client>();

		garrisonTroopCounts = new int[GameState.PossibleTroops.Count];
		attackingTroopCounts = new int[GameState.PossibleTroops.Count];

		Reset();
    }
	
	/// <summary>
	/// Clears both troop selections, their totals, the tab choice and two scroll positions; also
	/// called before each login so a new session starts with nothing selected.
	/// </summary>
	void Reset() {
    	for(int i = 0; i < GameState.PossibleTroops.Count; i++) {
    		garrisonTroopCounts[i] = 0;
			attackingTroopCounts[i] = 0;
    	}

		troopScrollPosition = Vector2.zero;
		fortScrollPosition = Vector2.zero;
        garrisonTotal = 0;
        attackTroopTotal = 0;
		armySelectionChoice = 0;
	}
	
	void Update() {
		if(client.IsLoggedIn) {
			if(Input.GetMouseButtonDown(1)) {
				// Right-click converts the cursor to map coordinates; inside the map bounds the
				// menu opens at the cursor, outside it closes.
				mapPosition = GameStateGui.singleton.GetMapPositionFromMouse(Input.mousePosition);
				//show context menu if in bounds of the map
				if(GameState.singleton.IsInBounds(mapPosition)) {
					contextMenuPosition = new Vector2(Input.mousePosition.x, Input.mousePosition.y);
					showContextMenu = true;
				} else {
					showContextMenu = false;
				}
			} else if(Input.GetMouseButtonUp(0)) {
				// Releasing the left button anywhere hides the menu.
				showContextMenu = false;
			}
		}
	}
	
	void OnGUI() {
		if(client.IsLoggedIn) {
			LoggedInUI();
		} else {
			//user name input panel
			PlayerNameInput();
			
			//Error reporting
			GUILayout.BeginArea(new Rect(10, Screen.height - 20 - 10, Screen.width, 20));
			GUILayout.BeginHorizontal();
			// The label shows only until timeToShowMessage, which SetMessage sets five seconds
			// ahead. This bar is drawn only while logged out, so a message set while logged in
			// shows only if the player logs out within those seconds, as with "Logged out.".
			if(Time.time < timeToShowMessage) {
				GUILayout.Label(string.Format("Message: {0}", string.IsNullOrEmpty(message) ? "No message." : message), GUILayout.ExpandWidth(false));
			}
			GUILayout.EndHorizontal();
			GUILayout.EndArea();
		}

		// Drawn after the panels of either state.
		if(showContextMenu) {
			ShowContextMenu();
		}
	}

	void ShowContextMenu() {
		//this is stupid, but it's necessary, you cannot check GUI clicks if the depth
		//is lower....
		int currentDepth = GUI.depth;
		// The depth is raised for the menu and put back at the end of this method.
		GUI.depth = 1;

		// If more than the menu width remains to the right of the cursor, the menu's left edge
		// sits at the cursor; otherwise its right edge does. With an 800-pixel screen and x = 700,
		// only 100 remain, so the menu starts at 500. Screen.height minus y converts bottom-up
		// mouse y to top-down GUI y.
		if(Screen.width - contextMenuPosition.x > contextMenuWidth) {
			GUILayout.BeginArea(new Rect(contextMenuPosition.x, Screen.height - contextMenuPosition.y, contextMenuWidth, contextMenuHeight));
		} else {
			GUILayout.BeginArea(new Rect(contextMenuPosition.x - contextMenuWidth, Screen.height - contextMenuPosition.y, contextMenuWidth, contextMenuHeight));
		}
		if(GUILayout.Button(string.Format("Set Destination to {0}", mapPosition.ToString("F2")))) {
			client.SetDestination(mapPosition);
			showContextMenu = false;
		}
		if(GUILayout.Button("Stop Moving")) {
			client.StopMoving();
			showContextMenu = false;
		}
		// Enabled only when the last garrison total is above zero; the fort is placed at the
		// player's current position, not the clicked point, and this button leaves the menu open.
		GUI.enabled = garrisonTotal > 0;
		if(GUILayout.Button(string.Format("Create Fort at {0}", client.PlayerInfo.position.ToString("F2")))) {
			client.CreateFort(garrisonTroopCounts);
			SetMessage("Attempting to create a fort!");
		}
		GUI.enabled = true;
		
		GUILayout.EndArea();
		
		GUI.depth = currentDepth;;
	}
	
	/// <summary>
	/// Draws the login form and checks the inputs before calling client.Login.
	/// </summary>
	void PlayerNameInput()
    {	
		GUILayout.BeginArea(new Rect(loginAreaX, loginAreaY, loginAreaW, Screen.height + loginAreaH));
    	
        // OnGUI calls this only while not logged in, so from there the form branch is the one
        // drawn.
        if(!client.IsLoggedIn) {
			GUILayout.Label("Login");
			GUILayout.Label("Note: username and password are stored in plaintext out of laziness. Be smart.");
        	GUILayout.BeginHorizontal();
			GUILayout.Label("Name:", GUILayout.ExpandWidth(false));
			// The name is capped at 10 characters and the password at 20.
			playerName = GUILayout.TextField(playerName, 10);
			GUILayout.EndHorizontal();
			
			GUILayout.BeginHorizontal();
			GUILayout.Label("Password:", GUILayout.ExpandWidth(false));
			password = GUILayout.TextField(password, 20);
			GUILayout.EndHorizontal();
			
			// The button is greyed out while a login request is pending.
			GUI.enabled = !client.loggingIn;
            bool loginclicked = GUILayout.Button("Login");
			GUI.enabled = true;
            
            
            GUILayout.Label("Note: if the player didn't already exist, it will be created.");
            
            if(loginclicked) {
            	// The name "host" is refused; after that a name or password under 3 characters is
            	// refused, so "ab" fails and "abc" passes.
            	if(playerName.Equals("host")) {
            		SetMessage("Invalid user name, pick another.");
            	} else if(playerName.Length < 3) {
            		SetMessage("Player name must be longer than 3 characters");
            	} else if(password.Length < 3) {
            		SetMessage("Password must be longer than 3 characters.");
            	} else {
		            // Reset runs before Login so selections from an earlier session are not
		            // carried over.
		            Reset();
					client.Login(playerName, password);
					SetMessage("Logging in.");
					
					horizontalDestPos = 0f;
					verticalDestPos = 0f;
            	}
            }
        } else if(client.loggingIn) {
        	GUILayout.Label("Logging in...");
        } else {
        	GUILayout.Label("You shouldn't be seeing this. ERROR. ERROR.");
        }
        
        GUILayout.EndArea();
    }
    
    /// <summary>
    /// Left column runs from x = 20 to areaX - 5; right column starts at areaX with width areaW.
    /// Both start at areaY, or areaY + showGUIAdjust when showGUI is set (100 + 250 = 350 by
    /// default), and end 5 pixels above the screen bottom.
    /// </summary>
    void LoggedInUI() {
    	GUILayout.BeginArea(new Rect(20, areaY + (client.showGUI ? showGUIAdjust : 0), areaX - 20 - 5, Screen.height - (areaY + (client.showGUI ? showGUIAdjust : 0)) - 5));
    	ShowSemipublicData();
    	// Empty labels act as vertical spacers.
    	GUILayout.Label(string.Empty);
		ShowTroopControls();
		GUILayout.Label(string.Empty);
		ShowFortsToAttack();
    	GUILayout.EndArea();
		
    	GUILayout.BeginArea(new Rect(areaX, areaY + (client.showGUI ? showGUIAdjust : 0), areaW, Screen.height - (areaY + (client.showGUI ? showGUIAdjust : 0)) - 5));
		ShowMovementActions();
		GUILayout.Label(string.Empty);
		ShowFortsToReinforce();
		GUILayout.Label(string.Empty);
		bool logoutclicked = GUILayout.Button("Logout");
		
		// Clears the stored credentials; troop selections are cleared later by Reset at the next
		// login.
		if(logoutclicked) {
			client.Logout();
			playerName = string.Empty;
			password = string.Empty;
			SetMessage("Logged out.");
		}
    	GUILayout.EndArea();
    }

	/// <summary>
	/// Read-only display of client.PlayerInfo.
	/// </summary>
	void ShowSemipublicData() {
		GUILayout.Label("Logged in as " + client.PlayerInfo.username);
		GUILayout.Label(string.Format("Position: {0}", client.PlayerInfo.position.ToString("F2")));
		if(client.PlayerInfo.enroute) {
			GUILayout.Label(string.Format("Destination: {0}", client.PlayerInfo.destination.ToString("F2")));
		} else {
			GUILayout.Label("No destination set.");
		}
		GUILayout.Label(string.Format("Coin(s): {0}", client.PlayerInfo.coin));
		// The same timestamp is compared with DateTime.Now to enable the scavenge button.
		GUILayout.Label(string.Format("Next coins available at {0}", client.PlayerInfo.timeForNextCoin.ToString()));
	}
	
	/// <summary>
	/// Upper part buys troops one at a time; lower part edits either the garrison or the attack
	/// selection.
	/// </summary>
	void ShowTroopControls() {
		troopScrollPosition = GUILayout.BeginScrollView(troopScrollPosition, false, true);
		GUILayout.Label("Troop Counts");
		for(int i = 0; i < GameState.PossibleTroops.Count; i++) {
			GUILayout.BeginHorizontal();
			GUILayout.Label(string.Format("{0}: {1}", GameState.PossibleTroops[i].Name, client.PlayerInfo.troops[GameState.PossibleTroops[i]]), GUILayout.ExpandWidth(false));
			// Buying needs no purchase already pending and at least the troop's cost in coins.
			GUI.enabled = !client.PurchaseInProgress && (client.PlayerInfo.coin >= GameState.PossibleTroops[i].CostToPurchase);
			bool buyClicked = GUILayout.Button(string.Format("Buy 1 for {0} coin(s)", GameState.PossibleTroops[i].CostToPurchase));
			GUI.enabled = true;
			if(buyClicked) {
				client.PurchaseTroops(i, 1);
			}
			GUILayout.EndHorizontal();
		}
		
		GUILayout.Label(string.Empty);
		
		int[] troopCounts = null; 
		GUILayout.BeginHorizontal();
		GUILayout.Label("Next operation: ");
		armySelectionChoice = GUILayout.SelectionGrid(armySelectionChoice, armyChoices, 2);
		GUILayout.EndHorizontal(); 
		// troopCounts aliases one of the two field arrays, so the + and - buttons below change
		// that field directly.
		switch(armySelectionChoice) {
		case 0:
			GUILayout.Label(string.Format("Troops to garrison:\nThese troops will be moved to the next fort you make. Limited to {0}", GameState.Fort_StartingMaxTroops));
			troopCounts = garrisonTroopCounts;
			break;
		case 1:
			GUILayout.Label(string.Format("Troops to attack with:\nThese troops will be used in your next attack. No limit on numbers."));
			troopCounts = attackingTroopCounts;
			break;
		default:
			break;
		}
		int actualTotal = 0;
		for(int i = 0; i < GameState.PossibleTroops.Count; i++) {
			GUILayout.BeginHorizontal();
			//make sure we don't have too many
			if(troopCounts[i] > client.PlayerInfo.troops[GameState.PossibleTroops[i]]) {
				troopCounts[i] = client.PlayerInfo.troops[GameState.PossibleTroops[i]];
			}
			GUILayout.Label(string.Format("{0}: {1}", GameState.PossibleTroops[i].Name, troopCounts[i]), GUILayout.ExpandWidth(false));
			//should we allow more?
			//don't have too many, and if it's an attack, allow it, if garrison, make sure we are below max number
			GUI.enabled = troopCounts[i] < client.PlayerInfo.troops[GameState.PossibleTroops[i]] && (armySelectionChoice == 1 || garrisonTotal < GameState.Fort_StartingMaxTroops);
			if(GUILayout.Button("+", GUILayout.ExpandWidth(false))) {
				troopCounts[i]++;
			}
			//should we allow less?
			GUI.enabled = (troopCounts[i] > 0);
			if(GUILayout.Button("-", GUILayout.ExpandWidth(false))) {
				troopCounts[i]--;
			}
			GUI.enabled = true;
			GUILayout.EndHorizontal();
			
			// Summed after clamping and any click, so the total matches what is shown.
			actualTotal += troopCounts[i];
		}
		
		//show total
		if(armySelectionChoice == 0) {
			garrisonTotal = actualTotal;
			GUILayout.Label(string.Format("{0} of {1} garrison slots to be filled", garrisonTotal, GameState.Fort_StartingMaxTroops));
		} else {
			attackTroopTotal = actualTotal;
			GUILayout.Label(string.Format("Next attack will have {0} troops.", attackTroopTotal));
		}
		GUILayout.EndScrollView();
	}
	
	/// <summary>
	/// Lists forts within Fort_MaxAttackDistance of the player, with an Attack button for each.
	/// </summary>
	void ShowFortsToAttack() {
		fortScrollPosition = GUILayout.BeginScrollView(fortScrollPosition, false, true);
		GUILayout.Label("Nearby forts:");
		FortPublicData[] nearbyForts = GameState.singleton.GetNearbyForts(client.PlayerInfo.position, 
		                                                                  GameState.Fort_MaxAttackDistance, 
		                                                                  client.PlayerInfo.username,
		                                                                  false);
		if(nearbyForts.Length == 0) {
			GUILayout.Label("No nearby forts.");
		} else {
			for(int i = 0; i < nearbyForts.Length; i++) {
				GUILayout.Label(string.Format("Owner: {0}\nPosition: {1}\nTroop count: {2}", 
				                              nearbyForts[i].ownerName, nearbyForts[i].position.ToString("F2"), nearbyForts[i].garrisonedTroopCount));
				//give the option to attack that fort
				GUI.enabled = (attackTroopTotal > 0 && !client.AttackInProgress);
				if(GUILayout.Button("Attack this fort")) {
					client.AttackFort(nearbyForts[i], attackingTroopCounts);
				}
				GUI.enabled = true;
			}
		}
		
		GUILayout.EndScrollView();
	}
	
	/// <summary>
	/// Slider ranges follow GameState.MinBounds and MaxBounds, so any chosen destination lies
	/// within them.
	/// </summary>
	void ShowMovementActions() {
		GUILayout.Label("Actions");
		GUILayout.BeginHorizontal();
		horizontalDestPos = GUILayout.HorizontalSlider(horizontalDestPos, GameState.MinBounds.x, GameState.MaxBounds.x);
		GUILayout.Label(string.Format("x = {0}", horizontalDestPos.ToString("F2")), GUILayout.ExpandWidth(false), GUILayout.Width(60));
		GUILayout.EndHorizontal();
		GUILayout.BeginHorizontal();
		verticalDestPos = GUILayout.VerticalSlider(verticalDestPos, GameState.MinBounds.y, GameState.MaxBounds.y, GUILayout.Height(120));
		GUILayout.Label(string.Format("y = {0}", verticalDestPos.ToString("F2")), GUILayout.ExpandWidth(false), GUILayout.Width(60));
		GUILayout.EndHorizontal();
		Vector2 destPos = new Vector2(horizontalDestPos, verticalDestPos);
		if(GUILayout.Button(string.Format("Set Destination to {0}", destPos.ToString("F2")))) {
			client.SetDestination(destPos);
			// The message shows the raw floats, not the two-decimal form on the button.
			SetMessage(string.Format("Set destination to {0},{1}", horizontalDestPos, verticalDestPos));
		}
		if(GUILayout.Button("Stop Moving")) {
			client.StopMoving();
			SetMessage("Stopped moving.");
		}
		// Same gate and call as the context menu's Create Fort button.
		GUI.enabled = garrisonTotal > 0;
		if(GUILayout.Button(string.Format("Create Fort at {0}", client.PlayerInfo.position.ToString("F2")))) {
			client.CreateFort(garrisonTroopCounts);
			SetMessage("Attempting to create a fort!");
		}
		// Enabled only when no coin request is pending and timeForNextCoin is now or earlier.
		GUI.enabled = (!client.gettingCoins && client.PlayerInfo.timeForNextCoin.CompareTo(System.DateTime.Now) <= 0);
		if(GUILayout.Button("Scavenge for coins")) {
			client.GetDailyCoins();
			SetMessage("Getting daily coins.");
		}

		GUI.enabled = true;
	}
	
	/// <summary>
	/// Lists the player's forts within Fort_MaxReinforceDistance with +/- buttons per troop type;
	/// each click moves one troop.
	/// </summary>
	void ShowFortsToReinforce() {
		fortReinforceScrollPosition = GUILayout.BeginScrollView(fortReinforceScrollPosition, false, true);
		GUILayout.Label("Fort Reinforcement");
		FortPublicData[] myForts = GameState.singleton.GetNearbyForts(client.PlayerInfo.position, 
		                                                            GameState.Fort_MaxReinforceDistance, 
		                                                            client.PlayerInfo.username,
		                                                            true);
		for(int i = 0; i < myForts.Length; i++) {
			GUILayout.Label(string.Format("Position: {0}", myForts[i].position.ToString("F2")));
			for(int j = 0; j < GameState.PossibleTroops.Count; j++) {
				GUILayout.BeginHorizontal();
				GUILayout.Label(string.Format("{0}: {1}", GameState.PossibleTroops[j].Name, myForts[i].garrisonedTroops[j]), GUILayout.ExpandWidth(false));
				// + needs no reinforce pending, at least one troop of type j owned, and the fort
				// below its maxTroops.
				bool canAddMore = (!client.ReinforceInProgress && 
						client.PlayerInfo.troops[j] > 0 &&
	                   myForts[i].garrisonedTroopCount < myForts[i].maxTroops);
				GUI.enabled = canAddMore;
				if(GUILayout.Button("+", GUILayout.ExpandWidth(false))) {
					//add troops
					client.ReinforceFort(myForts[i], j, 1);
					
				}
				
				// - needs at least one of that type in the fort and more than one troop in total,
				// so this button cannot empty a fort.
				GUI.enabled = !client.ReinforceInProgress && (myForts[i].garrisonedTroops[j] > 0) && (myForts[i].garrisonedTroopCount > 1);
				if(GUILayout.Button("-", GUILayout.ExpandWidth(false))) {
					//remove troops
					client.ReinforceFort(myForts[i], j, -1);
				}
				GUI.enabled = true;
				GUILayout.EndHorizontal();
			}
			// Spacer between forts, not after the last.
			if(i != (myForts.Length - 1)) {
				GUILayout.Label(string.Empty);
			}
		}
		
		GUILayout.EndScrollView();
	}
	
	/// <summary>
	/// Shows messageIn for five seconds from now.
	/// </summary>
	void SetMessage(string messageIn) {
		timeToShowMessage = Time.time + 5f;
		message = messageIn;
	}
	
	void ResetMessage() {
		timeToShowMessage = 0;
		message = string.Empty;
	}
}
