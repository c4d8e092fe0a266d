/*
 * Drives a player's Photon session: it connects, joins a named room, finds the host by the name
 * stored in the room's properties, and logs in through the bridge. Once the host answers with a
 * GUID, each game request (moving, forts, coins, troops) is sent through the bridge to that host
 * with the GUID. Most requests raise an in-progress flag that a confirming RPC or a state update
 * later clears. ResetPlayerInfo, run on wake and on disconnect, returns all of this state to its
 * logged-out defaults. Status text goes into a capped message list that OnGUI can show.
 */
using UnityEngine;
using System.Collections.Generic;

[RequireComponent(typeof(PhotonView))]
public class Client : Photon.MonoBehaviour
{
    private string loginName = string.Empty;
    private string loginPassword = string.Empty;
    /// <summary>
    /// Stays empty until the host confirms login; IsLoggedIn reads only this value.
    /// </summary>
    private System.Guid playerGuid = System.Guid.Empty;
    private PlayerDataLoggedIn _playerInfo;
    /// <summary>
    /// Set when Login is called before a connection exists, so OnConnectedToMaster repeats the
    /// login once connected.
    /// </summary>
    private bool loginOnConnect = false;
    /// <summary>
    /// The room member acting as server; it is found in OnJoinedRoom and used as the recipient of
    /// every bridge call.
    /// </summary>
    private PhotonPlayer hostPlayer = null;

	//list of messages to display in-game.
	private List<string> uiMessages;
	private const int messageListSize = 10;

	public ClientServerBridge bridge;
	public bool showGUI;

	//Public state accessors
	#region Public state

	public PlayerDataLoggedIn PlayerInfo
	{
		get { return this._playerInfo; }
		private set { this._playerInfo = value; }
	}
	public bool IsLoggedIn
	{
		get { return this.playerGuid != System.Guid.Empty; }
	}
	public bool IsConnected
	{
		get; private set;
	}
	public bool connecting
	{
		get; private set;
	}
	public bool loggingIn
	{
		get; private set;
	}
	public bool gettingCoins
	{
		get; private set;
	}
    public bool PurchaseInProgress
    {
        get; private set;
    }
    public bool AttackInProgress
    {
        get; private set;
    }
    public bool ReinforceInProgress
    {
        get; private set;
    }
    
    #endregion

    void Awake()
    {
        ResetPlayerInfo();
        uiMessages = new List<string>();
    }

    void Start()
    {
        // Keeps the client out of the lobby after connecting, so login goes from
        // OnConnectedToMaster straight to joining the named room.
        PhotonNetwork.autoJoinLobby = false;

    }
    
    void ResetPlayerInfo()
    {
        this.playerGuid = System.Guid.Empty;
        this.PlayerInfo = PlayerDataLoggedIn.Empty;
        this.loginName = string.Empty;
        this.loginPassword = string.Empty;
        this.hostPlayer = null;

        this.IsConnected = false;
        this.connecting = false;
        this.loggingIn = false;
        this.gettingCoins = false;
        this.loginOnConnect = false;
        this.PurchaseInProgress = false;
        this.AttackInProgress = false;
        this.ReinforceInProgress = false;
    }

	/// <summary>
	/// Connects to photon and asynchronously logs them in. Creates a player if this is a new username.
	/// </summary>
	/// <param name="playerName"></param>
	public void ConnectToServer(string playerName)
	{
		// Ignores repeat calls while a connection exists or is being made.
		if (!IsConnected && !connecting) {
			AddMessage("Attempting to connect to Photon.");
            PhotonNetwork.playerName = playerName;
            PhotonNetwork.ConnectUsingSettings("1");
			this.connecting = true;
		}
	}

	void OnGUI()
	{
        GUILayout.Label("Client!");
		this.showGUI = GUILayout.Toggle(this.showGUI, "Show Debug Spew");
		if (uiMessages.Count > 0 && this.showGUI) {
			// Walks backwards so the newest message is drawn first.
			for (int messagePtr = uiMessages.Count - 1; messagePtr >= 0; --messagePtr) {
				GUILayout.Label(uiMessages[messagePtr]);
			}
		}
	}

	/// <summary>
	/// Remove messages off the top so we don't overfill our in-game list.
	/// </summary>
	/// <param name="message"></param>
	private void AddMessage(string message)
	{
		// Trims from the front so the list holds at most ten after the add; e.g. with 10 messages
		// it removes 1, then adds, leaving 10.
		if (uiMessages.Count >= messageListSize) {
			uiMessages.RemoveRange(0, uiMessages.Count - messageListSize + 1);
		}
		uiMessages.Add (message);
		Debug.Log (message);
	}

	/// <summary>
	/// Disconnects from photon.
	/// </summary>
	public void Disconnect()
	{
		AddMessage ("Disconnecting.");
		PhotonNetwork.Disconnect();
	}

	/// <summary>
	/// Logs in with a given username and password.
	/// </summary>
	/// <param name="username"></param>
	/// <param name="password"></param>
	public void Login(string username, string password)
	{
		// Credentials are kept because the login may finish later, after connecting, when
		// OnJoinedRoom sends them to the host.
		this.loggingIn = true;
		this.loginName = username;
		this.loginPassword = password;

		if (!IsConnected) {
			//if we're not connected to Photon, connect and log in once we're connected.
			loginOnConnect = true;
			ConnectToServer(username);
		}
		else{
			AddMessage("Attempting to log in.");
			PhotonNetwork.JoinRoom("liveTest1");
			// Cleared so a later OnConnectedToMaster does not start a second login.
			loginOnConnect = false;
		}

	}
	
	/// <summary>
	/// Sign out of Toroto, close the connection.
	/// </summary>
	public void Logout()
	{
		// Sent before disconnecting, because the host and GUID are cleared by the reset that
		// follows.
		this.bridge.SendLogout(hostPlayer, playerGuid);
		Disconnect ();
		this.ResetPlayerInfo ();
		AddMessage("Logged out.");
	}

	/// <summary>
	/// Send over the new dest
	/// </summary>
	/// <param name="dest"></param>
	public void SetDestination(Vector2 dest)
	{
		this.bridge.SendSetDestination(hostPlayer, playerGuid, dest);
	}

    /// <summary>
    /// Stop
    /// </summary>
    public void StopMoving()
    {
        this.bridge.SendStopMoving(hostPlayer, playerGuid);
    }

    public void CreateFort(int[] garrisonCounts)
    {
        if (garrisonCounts == null) {
            AddMessage("Garrison counts can't be null.");
            return;
        }
        if (garrisonCounts.Length != GameState.PossibleTroops.Count) {
            AddMessage(string.Format("Garrison count of {0} didn't match possible troop count of {1}", garrisonCounts.Length, GameState.PossibleTroops.Count));
            return;
        }

        // The fort is placed at the last position the host reported in PlayerInfo.
        this.bridge.SendCreateFort(hostPlayer, playerGuid, this._playerInfo.position, garrisonCounts);
    }

    public void AttackFort(FortPublicData fort, int[] troopsForAttacking)
    {
        int totalTroops = 0;
        for (int ii = 0; ii < troopsForAttacking.Length; ++ii) {
            totalTroops += troopsForAttacking[ii];
        }

        // Rejects an all-zero request before anything is sent.
        if (totalTroops == 0) {
            this.AddMessage("Can't attack a fort with no troops.");
            return;
        }
        // Uses the last known positions; e.g. a fort at (3,4) with the player at (0,0) is 5 away
        // and is rejected only if that exceeds Fort_MaxAttackDistance.
        Vector2 diff = fort.position - this.PlayerInfo.position;
        if (diff.magnitude > GameState.Fort_MaxAttackDistance) {
            this.AddMessage(string.Format("Fort is too far to attack: {0}", diff.magnitude));
            return;
        }
        AttackInProgress = true;
        this.bridge.SendAttackFort(hostPlayer, playerGuid, fort, troopsForAttacking);
    }

    public void GetDailyCoins()
    {
        // Stays true until ReceiveSemiPublicData sees timeForNextCoin change.
        gettingCoins = true;
        this.bridge.SendGetCoins(hostPlayer, playerGuid);
    }

    public void PurchaseTroops(int troopIndex, int troopCount)
    {
        this.PurchaseInProgress = true;
        this.bridge.SendPurchaseTroops(this.hostPlayer, this.playerGuid, troopIndex, troopCount);
    }

    public void ReinforceFort(FortPublicData fort, int troopIndex, int troopCount)
    {
        this.ReinforceInProgress = true;
        this.bridge.SendReinforceFort(this.hostPlayer, this.playerGuid, fort.guid, troopIndex, troopCount);
    }

    //
    //PHOTON CALLBACKS!
    //

    void OnConnectedToMaster()
    {
        AddMessage("Connected to master.");
        this.connecting = false;
        this.IsConnected = true;

        // Completes a login requested before the connection existed; Login now takes its connected
        // branch.
        if (loginOnConnect) {
            Login(loginName, loginPassword);
        }
    }

    /// <summary>
    /// We just joined a room. Now we need to find the name of the host.
    /// </summary>
    void OnJoinedRoom()
    {
        AddMessage("Now in room " + PhotonNetwork.room.name);

        AddMessage(string.Format("Searching for host with name \"{0}\".", PhotonNetwork.room.customProperties[Server.HostNameKey]));

        // The host is whichever other player's name equals the room property under
        // Server.HostNameKey; the first match wins.
        for (int playerPtr = 0; playerPtr < PhotonNetwork.otherPlayers.Length; ++playerPtr) {

            AddMessage(string.Format("Examining player #{0}, named \"{1}\".", playerPtr, PhotonNetwork.otherPlayers[playerPtr].name));

            if (PhotonNetwork.otherPlayers[playerPtr].name.Equals(PhotonNetwork.room.customProperties[Server.HostNameKey])) {

                AddMessage("Found the host.");
                this.hostPlayer = PhotonNetwork.otherPlayers[playerPtr];

                break;
            }
            else {
                AddMessage("Not the host.");
            }
        }


        // Without a host no RPC can be addressed, so the client disconnects.
        if (hostPlayer == null) {
            AddMessage("Couldn't find a host in the room. Weird.");
            this.Disconnect();
            return;
        }
        
        AddMessage("Calling login RPC");
        this.bridge.SendLogin(hostPlayer, loginName, loginPassword);
    }

    void OnLeftRoom()
    {
        AddMessage("Left the room. We are roomless.");
        if (PhotonNetwork.connected) {
            AddMessage("Left the room but we're still connected.");
        }
    }

    void OnDisconnectedFromPhoton()
    {
        AddMessage("Disconnected from Photon. Resetting player info.");
        this.ResetPlayerInfo();
    }

    void OnFailedToConnectToPhoton(DisconnectCause cause)
    {
        AddMessage("Failed to connect. Cause: " + cause);
    }

    void OnPhotonRandomJoinFailed()
    {
        AddMessage("No random room available. Can't connect.");
        this.Disconnect();
    }

    void OnPhotonJoinRoomFailed()
    {
        AddMessage("No named room available. Can't connect.");
        this.Disconnect();
    }

    void OnPhotonPlayerDisconnected(PhotonPlayer otherPlayer)
    {
        // Losing the host ends the session; the disconnect callback then resets player state.
        if (otherPlayer.name.Equals(PhotonNetwork.room.customProperties[Server.HostNameKey])) {
            AddMessage("Host disconnected, we've got to leave.");
            this.Disconnect();
        }
    }


    //
    //followed by registered RPCs  (spelling out the whole method name here :D )
    //
    #region RPC callbacks

	// Login success
	public void ReceiveLoginSuccess(string myGuid, PhotonMessageInfo info)
	{
		// Only the host found in OnJoinedRoom may grant a login; messages from anyone else are
		// logged and dropped.
		if (info.sender != this.hostPlayer) {
			this.AddMessage(string.Format("We got a login message lie! It's actually from {0}.", info.sender.name));
			return;
		}
		this.AddMessage("Got a login success.");
		
		// Setting the GUID is what makes IsLoggedIn true; the string must be in a format
		// System.Guid accepts or this throws.
		this.playerGuid = new System.Guid(myGuid);
		this.loggingIn = false;
		GameState.singleton.loggedInUserName = loginName;
	}
	// Login failure
	public void ReceiveLoginFailure(string reason, PhotonMessageInfo info)
	{
		AddMessage(string.Format ("We failed to log in :( Reason: {0}", reason));
		// Leaving the room keeps the Photon connection, so a later Login takes the connected
		// branch and calls JoinRoom again.
		PhotonNetwork.LeaveRoom ();
		loggingIn = false;
	}
	//This gets called sometimes several times a second, and the server sends us fort positions and other public data
	public void ReceiveSemiPublicData(string basicData, string troopData, PhotonMessageInfo info)
	{
		if (info.sender != this.hostPlayer) {
			this.AddMessage("Received LoggedInData from an invalid source.");
			return;
		}
		// Builds the new state from the two strings; it replaces PlayerInfo entirely below.
		PlayerDataLoggedIn demLoggedInData = PlayerDataLoggedIn.FromString(basicData, troopData);

        //a terrible hack to determine if we just got a new daily gift
        if (demLoggedInData.timeForNextCoin != this.PlayerInfo.timeForNextCoin) {
            this.gettingCoins = false;
        }
		this.PlayerInfo = demLoggedInData;
	}

    public void ReceiveTroopPurchaseConfirmation(PhotonMessageInfo info)
    {
        // Clears the flag set by PurchaseTroops; the confirmation carries no data.
        this.PurchaseInProgress = false;
    }

    public void ReceiveAttackCompletion(PhotonMessageInfo info)
    {
        // Ends the wait started by AttackFort.
        this.AttackInProgress = false;
        AddMessage("Attack completed.");
    }

    public void ReceiveReinforceComplete(PhotonMessageInfo info)
    {
        // Ends the wait started by ReinforceFort.
        this.ReinforceInProgress = false;
        AddMessage("Reinforce completed.");
    }
    #endregion
}
