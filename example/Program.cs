// Does what Toroto's Unity scene does: makes the GameObjects with their components, fills the
// fields that the editor would, and runs the frame loop. "server" starts the dedicated server's scene.
using UnityEngine;

public static class Program
{
	public static void Main(string[] args)
	{
		Scene.Build(args.Length > 0 && args[0] == "server");
		Engine.Run();
	}
}

public static class Scene
{
	// Each PhotonView has the same view id in every process.
	public static ClientServerBridge Build(bool server)
	{
		GameObject gameState = new GameObject("GameState");
		PhotonView gameStateView = gameState.AddComponent<PhotonView>();
		gameStateView.viewID = 1;
		gameStateView.observed = gameState.AddComponent<GameState>();

		GameObject bridgeObject = new GameObject("Bridge");
		bridgeObject.AddComponent<PhotonView>().viewID = 2;
		ClientServerBridge bridge = bridgeObject.AddComponent<ClientServerBridge>();

		GameObject serverObject = new GameObject("Server");
		serverObject.SetActive(false);
		serverObject.AddComponent<PhotonView>().viewID = 3;
		bridge.server = serverObject.AddComponent<Server>();
		bridge.server.bridge = bridge;

		GameObject clientObject = new GameObject("Client");
		clientObject.SetActive(false);
		clientObject.AddComponent<PhotonView>().viewID = 4;
		bridge.client = clientObject.AddComponent<Client>();
		bridge.client.bridge = bridge;
		clientObject.AddComponent<ClientGui>();

		if (server)
		{
			serverObject.SetActive(true);
		}
		else
		{
			ServerClientChooser chooser = new GameObject("Chooser").AddComponent<ServerClientChooser>();
			chooser.client = clientObject;
			chooser.server = serverObject;
		}
		return bridge;
	}
}
