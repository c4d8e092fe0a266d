/*
 * Passes game requests and replies over Photon RPCs between the Client and Server components. Each
 * Send method calls photonView.RPC with a method name and one target PhotonPlayer, and the
 * matching [RPC] method on the receiving side hands the arguments to server or client. The first
 * group of pairs carries player actions to the host, the second carries the host's answers back to
 * one player. Guids travel as strings and int arrays are turned into strings by Parser, then
 * rebuilt on arrival by some receivers while others pass the string on.
 */
using UnityEngine;

[RequireComponent(typeof(PhotonView))]
public class ClientServerBridge : Photon.MonoBehaviour {
	/// <summary>
	/// Assigned outside this class; incoming RPCs call into these, so the receiving side needs the
	/// matching reference set.
	/// </summary>
	public Server server;
	public Client client;
	
	public void SendLogin(PhotonPlayer hostPlayer, string loginName, string loginPassword) {
		// The name string must match the [RPC] method name, so renaming a receiver without
		// changing this string breaks the call at run time.
		photonView.RPC("LoginRPC", hostPlayer, loginName, loginPassword);
	}
	
	[RPC]
	void LoginRPC(string username, string password, PhotonMessageInfo info) {
		server.ReceiveLogin(username, password, info);
	}
	
	public void SendLogout(PhotonPlayer hostPlayer, System.Guid guid) {
		photonView.RPC("LogoutRPC", hostPlayer, guid.ToString());
	}
	
	[RPC]
	void LogoutRPC(string guidAsString, PhotonMessageInfo info) {
		server.ReceiveLogout(guidAsString, info);
	}
	
	public void SendStopMoving(PhotonPlayer hostPlayer, System.Guid guid) {
		photonView.RPC("StopMovingRPC", hostPlayer, guid.ToString());
	}
	
	[RPC]
	void StopMovingRPC(string guidAsString, PhotonMessageInfo info) {
		server.ReceiveStopMoving(guidAsString, info);
	}
	
	public void SendSetDestination(PhotonPlayer hostPlayer, System.Guid guid, Vector2 destination) {
		photonView.RPC("SetDestinationRPC", hostPlayer, guid.ToString(), destination);
	}
	
	[RPC]
	void SetDestinationRPC(string guidAsString, Vector2 destination, PhotonMessageInfo info) {
		server.ReceiveSetDestination(guidAsString, destination, info);
	}
	
	public void SendCreateFort(PhotonPlayer hostPlayer, System.Guid guid, Vector2 position, int[] garrisonCounts) {
		// The counts array is flattened by Parser.IntArrayToString and restored with
		// StringToIntArray in CreateFortRPC.
		photonView.RPC("CreateFortRPC", hostPlayer, guid.ToString(), position, Parser.IntArrayToString(garrisonCounts));
	}
	
	[RPC]
	void CreateFortRPC(string guidAsString, Vector2 position, string garrisonCountsAsString, PhotonMessageInfo info) {
		server.ReceiveCreateFort(guidAsString, position, Parser.StringToIntArray(garrisonCountsAsString), info);
	}

	public void SendGetCoins(PhotonPlayer hostPlayer, System.Guid guid) {
		photonView.RPC("GetCoinsRPC", hostPlayer, guid.ToString());
	}
	
	[RPC]
	void GetCoinsRPC(string guidAsString, PhotonMessageInfo info) {
		// new System.Guid throws on a malformed string, so a bad guid fails here before the server
		// is called.
		server.ReceiveGetCoins(new System.Guid(guidAsString), info);
	}
	
	public void SendPurchaseTroops(PhotonPlayer hostPlayer, System.Guid guid, int troopIndex, int troopCount) {
		photonView.RPC("PurchaseTroopsRPC", hostPlayer, guid.ToString(), troopIndex, troopCount);
	}
	
	[RPC]
	void PurchaseTroopsRPC(string guidAsString, int troopIndex, int troopCount, PhotonMessageInfo info) {
		server.ReceiveTroopPurchase(new System.Guid(guidAsString), troopIndex, troopCount, info);
	}

	public void SendAttackFort(PhotonPlayer hostPlayer, System.Guid guid, FortPublicData fort, int[] troopsForAttacking) {
		// Only the fort's guid is sent, not the fort data.
		photonView.RPC("AttackFortRPC", hostPlayer, guid.ToString(), fort.guid.ToString(), Parser.IntArrayToString(troopsForAttacking));
	}
	
	[RPC]
	void AttackFortRPC(string guidAsString, string fortGuidAsString, string troopsForAttackingString, PhotonMessageInfo info) {
		server.ReceiveAttackFort(new System.Guid(guidAsString), 
			new System.Guid(fortGuidAsString), 
			Army.Create(Parser.StringToIntArray(troopsForAttackingString)),
			info);
	}

	public void SendReinforceFort(PhotonPlayer hostPlayer, System.Guid playerGuid, System.Guid fortGuid, int troopIndex, int troopCount) {
		photonView.RPC("ReinforceFortRPC", hostPlayer, playerGuid.ToString(), fortGuid.ToString(), troopIndex, troopCount);
	}
	
	[RPC]
	void ReinforceFortRPC(string playerGuidAsString, string fortGuidAsString, int troopIndex, int troopCount, PhotonMessageInfo info) {
		server.ReceiveReinforceFort(new System.Guid(playerGuidAsString), new System.Guid(fortGuidAsString), troopIndex, troopCount, info);
	}
	
	/// <summary>
	/// Replies from the host go to one recipient and are handed to client.
	/// </summary>
	public void SendLoginSuccess(PhotonPlayer recipient, string guidAsString) {
		photonView.RPC("LoginSuccess", recipient, guidAsString);
	}
	
	[RPC]
	void LoginSuccess(string guidAsString, PhotonMessageInfo info) {
		client.ReceiveLoginSuccess(guidAsString, info);
	}

	public void SendLoginFailure(PhotonPlayer recipient, string cause) {
		photonView.RPC("LoginFailure", recipient, cause);
	}
	
	[RPC]
	void LoginFailure(string cause, PhotonMessageInfo info) {
		client.ReceiveLoginFailure(cause, info);
	}
	
	public void SendSemiPublicData(PhotonPlayer recipient, string basicData, string troopData) {
		photonView.RPC("SemiPublicData", recipient, basicData, troopData);
	}
	
	[RPC]
	void SemiPublicData(string basicData, string troopData, PhotonMessageInfo info) {
		client.ReceiveSemiPublicData(basicData, troopData, info);
	}
	
	public void SendTroopPurchaseConfirmation(PhotonPlayer recipient) {
		photonView.RPC("TroopPurchaseConfirmationRPC", recipient);
	}
	
	[RPC]
	void TroopPurchaseConfirmationRPC(PhotonMessageInfo info) {
		client.ReceiveTroopPurchaseConfirmation(info);
	}
	
	public void SendAttackCompletion(PhotonPlayer recipient) {
		photonView.RPC("AttackCompletionRPC", recipient);
	}
	
	[RPC]
	void AttackCompletionRPC(PhotonMessageInfo info) {
		client.ReceiveAttackCompletion(info);
	}

	public void SendReinforceComplete(PhotonPlayer recipient) {
		photonView.RPC("ReinforceCompleteRPC", recipient);
	}
	
	[RPC]
	void ReinforceCompleteRPC(PhotonMessageInfo info) {
		client.ReceiveReinforceComplete(info);
	}
}
