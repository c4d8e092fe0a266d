// Stand-in for Photon Unity Networking (PUN 1.x), not Photon's code: the client API that Toroto's
// scripts call, over TCP to the Photon server stand-in (stubs/PhotonServer) at the address in
// PHOTON_SERVER (host:port, localhost:5055 when unset). Callbacks, RPCs and serialized views run
// inside the frame loop, on its thread, from the PhotonHandler's Update.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using UnityEngine;

public static class PhotonNetwork
{
	public static string playerName = string.Empty;
	/// <summary>
	/// This stub never reads it and always broadcasts OnConnectedToMaster, while PUN, when it is
	/// true, joins the lobby after connecting and calls OnJoinedLobby instead.
	/// </summary>
	public static bool autoJoinLobby = true;

	static readonly ConcurrentQueue<Action> events = new ConcurrentQueue<Action>();
	static GameObject handler;
	static Link link;
	static PhotonPlayer localPlayer;
	static string joinFailure;
	static float nextSerialize;

	public static bool connected { get; private set; }
	public static Room room { get; private set; }

	public static PhotonPlayer[] otherPlayers
	{
		get { return room == null ? new PhotonPlayer[0] : room.players.Where(p => p != localPlayer).ToArray(); }
	}

	// Connects in the background; then OnConnectedToMaster, or OnFailedToConnectToPhoton and OnDisconnectedFromPhoton.
	public static bool ConnectUsingSettings(string gameVersion)
	{
		// gameVersion is ignored here, while PUN keeps players with different game versions apart.
		if (handler == null)
		{
			handler = new GameObject("PhotonMono");
			handler.AddComponent<PhotonHandler>();
		}
		Link connecting = link = new Link(playerName);
		new Thread(connecting.Run) { IsBackground = true }.Start();
		return true;
	}

	public static bool CreateRoom(string roomName, bool isVisible, bool isOpen, int maxPlayers, ExitGames.Client.Photon.Hashtable customRoomProperties, string[] propsToListInLobby)
	{
		// isVisible, isOpen, maxPlayers and propsToListInLobby are ignored, so rooms here take any
		// number of players, while PUN refuses joins once a nonzero maxPlayers is reached.
		List<object> properties = new List<object>();
		foreach (KeyValuePair<object, object> property in customRoomProperties ?? new ExitGames.Client.Photon.Hashtable())
		{
			properties.Add(property.Key);
			properties.Add(property.Value);
		}
		joinFailure = "OnPhotonCreateRoomFailed";
		return Send(Wire.Op.CreateRoom, roomName, Encode(properties));
	}

	public static bool JoinRoom(string roomName)
	{
		joinFailure = "OnPhotonJoinRoomFailed";
		return Send(Wire.Op.JoinRoom, roomName);
	}

	public static bool LeaveRoom()
	{
		return Send(Wire.Op.LeaveRoom);
	}

	// What was sent before still arrives: the connection is closed for sending only.
	public static void Disconnect()
	{
		if (link == null)
		{
			return;
		}
		link.tcp.Client.Shutdown(SocketShutdown.Send);
		Drop();
		events.Enqueue(() => Engine.Broadcast("OnDisconnectedFromPhoton"));
	}

	static void Drop()
	{
		link = null;
		connected = false;
		room = null;
	}

	static bool Send(Wire.Op op, params object[] fields)
	{
		if (!connected)
		{
			Debug.Log(string.Format("Can't send {0}: not connected to Photon.", op));
			return false;
		}
		Wire.Send(link.tcp.GetStream(), op, fields);
		return true;
	}

	internal static void RPC(PhotonView view, string methodName, PhotonPlayer targetPlayer, object[] parameters)
	{
		if (room == null)
		{
			Debug.Log(string.Format("Can't send RPC {0}: not in a room.", methodName));
			return;
		}
		List<object> values = new List<object> { "rpc", view.viewID, methodName };
		values.AddRange(parameters);
		// The server relays only to players other than the sender, so an RPC aimed at the local
		// player never runs here, while PUN runs it locally.
		Send(Wire.Op.Event, targetPlayer.ID, Encode(values));
	}

	// Runs what arrived, then, on the master client, sends the observed views ten times a second.
	internal static void Dispatch()
	{
		Action next;
		while (events.TryDequeue(out next))
		{
			next();
		}
		if (room == null || room.masterClientId != localPlayer.ID || Time.time < nextSerialize)
		{
			return;
		}
		nextSerialize = Time.time + 0.1f;
		foreach (PhotonView view in PhotonView.views.ToArray())
		{
			if (view.observed != null && view.gameObject.activeSelf)
			{
				PhotonStream stream = new PhotonStream(true, null);
				Engine.Call(view.observed, "OnPhotonSerializeView", stream, new PhotonMessageInfo(localPlayer, 0, view));
				List<object> values = new List<object> { "view", view.viewID };
				values.AddRange(stream.values);
				Send(Wire.Op.Event, 0, Encode(values));
			}
		}
	}

	static void Receive(PhotonPlayer sender, byte[] payload)
	{
		List<object> values = Decode(payload);
		PhotonView view = PhotonView.views.Find(v => v.viewID == (int)values[1] && v.gameObject.activeSelf);
		if (view == null)
		{
			Debug.Log(string.Format("Received a message for view {0}, which isn't here.", values[1]));
			return;
		}
		PhotonMessageInfo info = new PhotonMessageInfo(sender, 0, view);
		if ((string)values[0] == "view")
		{
			Engine.Call(view.observed, "OnPhotonSerializeView", new PhotonStream(false, values.Skip(2).ToArray()), info);
			return;
		}
		foreach (UnityEngine.MonoBehaviour behaviour in view.gameObject.GetComponents<UnityEngine.MonoBehaviour>())
		{
			MethodInfo rpc = behaviour.GetType().GetMethod((string)values[2], BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
			if (rpc != null && rpc.IsDefined(typeof(RPCAttribute), false))
			{
				List<object> args = values.Skip(3).ToList();
				if (rpc.GetParameters().Length > args.Count)
				{
					args.Add(info);
				}
				Engine.Invoke(rpc, behaviour, args.ToArray());
			}
		}
	}

	// Values go as a count, then each with a type letter: int, bool, string or Vector2.
	static byte[] Encode(List<object> values)
	{
		MemoryStream buffer = new MemoryStream();
		BinaryWriter writer = new BinaryWriter(buffer);
		writer.Write(values.Count);
		foreach (object value in values)
		{
			if (value is int)
			{
				writer.Write('i');
				writer.Write((int)value);
			}
			else if (value is bool)
			{
				writer.Write('b');
				writer.Write((bool)value);
			}
			else if (value is string)
			{
				writer.Write('s');
				writer.Write((string)value);
			}
			else
			{
				// Any value that isn't an int, bool or string lands here, so a float or Vector3
				// throws InvalidCastException, while PUN serializes both.
				Vector2 vector = (Vector2)value;
				writer.Write('v');
				writer.Write(vector.x);
				writer.Write(vector.y);
			}
		}
		return buffer.ToArray();
	}

	static List<object> Decode(byte[] bytes)
	{
		BinaryReader reader = new BinaryReader(new MemoryStream(bytes));
		List<object> values = new List<object>();
		for (int i = reader.ReadInt32(); i > 0; i--)
		{
			switch (reader.ReadChar())
			{
			case 'i': values.Add(reader.ReadInt32()); break;
			case 'b': values.Add(reader.ReadBoolean()); break;
			case 's': values.Add(reader.ReadString()); break;
			default: values.Add(new Vector2(reader.ReadSingle(), reader.ReadSingle())); break;
			}
		}
		return values;
	}

	// One connection to the Photon server: its reader thread posts what arrives to the frame
	// loop, where it is dropped once the connection is no longer the current one.
	class Link
	{
		internal TcpClient tcp;
		readonly string name;

		internal Link(string name)
		{
			this.name = name;
		}

		void Post(Action action)
		{
			events.Enqueue(() => {
				if (link == this)
				{
					action();
				}
			});
		}

		internal void Run()
		{
			try
			{
				string[] address = (Environment.GetEnvironmentVariable("PHOTON_SERVER") ?? "localhost:5055").Split(':');
				tcp = new TcpClient(address[0], int.Parse(address[1]));
				tcp.NoDelay = true;
				Wire.Send(tcp.GetStream(), Wire.Op.Connect, name);
			}
			catch (SocketException)
			{
				Post(() => {
					link = null;
					Engine.Broadcast("OnFailedToConnectToPhoton", DisconnectCause.ExceptionOnConnect);
					Engine.Broadcast("OnDisconnectedFromPhoton");
				});
				return;
			}
			BinaryReader reader = new BinaryReader(tcp.GetStream());
			try
			{
				while (true)
				{
					Read(reader);
				}
			}
			catch (IOException)
			{
			}
			tcp.Close();
			Post(() => {
				Drop();
				Engine.Broadcast("OnDisconnectedFromPhoton");
			});
		}

		void Read(BinaryReader reader)
		{
			switch ((Wire.Op)reader.ReadByte())
			{
			case Wire.Op.Connect:
				int actor = reader.ReadInt32();
				Post(() => {
					localPlayer = new PhotonPlayer(true, actor, name);
					connected = true;
					Engine.Broadcast("OnConnectedToMaster");
				});
				break;
			case Wire.Op.Joined:
				Room joined = new Room();
				joined.name = reader.ReadString();
				joined.customProperties = new ExitGames.Client.Photon.Hashtable();
				List<object> properties = Decode(Wire.ReadBytes(reader));
				for (int i = 0; i < properties.Count; i += 2)
				{
					joined.customProperties[properties[i]] = properties[i + 1];
				}
				joined.masterClientId = reader.ReadInt32();
				joined.players = new List<PhotonPlayer>();
				for (int i = reader.ReadInt32(); i > 0; i--)
				{
					joined.players.Add(new PhotonPlayer(false, reader.ReadInt32(), reader.ReadString()));
				}
				Post(() => {
					joined.players = joined.players.Select(p => p.ID == localPlayer.ID ? localPlayer : p).ToList();
					room = joined;
					Engine.Broadcast("OnJoinedRoom");
				});
				break;
			case Wire.Op.JoinFailed:
				Post(() => Engine.Broadcast(joinFailure));
				break;
			case Wire.Op.Left:
				Post(() => {
					room = null;
					Engine.Broadcast("OnLeftRoom");
				});
				break;
			case Wire.Op.Event:
				int sender = reader.ReadInt32();
				byte[] payload = Wire.ReadBytes(reader);
				Post(() => Receive(room.players.Find(p => p.ID == sender), payload));
				break;
			case Wire.Op.PlayerJoined:
				PhotonPlayer newPlayer = new PhotonPlayer(false, reader.ReadInt32(), reader.ReadString());
				Post(() => {
					room.players.Add(newPlayer);
					Engine.Broadcast("OnPhotonPlayerConnected", newPlayer);
				});
				break;
			case Wire.Op.PlayerLeft:
				int leaving = reader.ReadInt32();
				Post(() => {
					PhotonPlayer otherPlayer = room.players.Find(p => p.ID == leaving);
					room.players.Remove(otherPlayer);
					Engine.Broadcast("OnPhotonPlayerDisconnected", otherPlayer);
				});
				break;
			}
		}
	}
}

class PhotonHandler : UnityEngine.MonoBehaviour
{
	void Update()
	{
		PhotonNetwork.Dispatch();
	}
}
