// Stand-in for the Photon server that PUN clients meet on, not Photon's code: it accepts players on
// loopback at the port of PHOTON_SERVER (host:port, localhost:5055 when unset), keeps the rooms
// (name, custom properties, players, master client) and relays RPCs and serialized views between
// the players of a room. No lobby, no authentication.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

public static class PhotonServer
{
	class Peer
	{
		public int id;
		public string name;
		public Stream stream;
		public Room room;
	}

	class Room
	{
		public string name;
		public byte[] properties;
		public int master;
		public List<Peer> players = new List<Peer>();
	}

	static readonly object sync = new object();
	static readonly Dictionary<string, Room> rooms = new Dictionary<string, Room>();
	static int lastId;

	public static void Main(string[] args)
	{
		string address = Environment.GetEnvironmentVariable("PHOTON_SERVER") ?? "localhost:5055";
		TcpListener listener = new TcpListener(IPAddress.Loopback, int.Parse(address.Split(':')[1]));
		listener.Start();
		Console.WriteLine("Photon server stand-in listening on {0}", listener.LocalEndpoint);
		Serve(listener);
	}

	// Serves until the listener is stopped.
	public static void Serve(TcpListener listener)
	{
		try
		{
			while (true)
			{
				TcpClient client = listener.AcceptTcpClient();
				client.NoDelay = true;
				new Thread(() => Handle(client)) { IsBackground = true }.Start();
			}
		}
		catch (SocketException)
		{
		}
	}

	static void Handle(TcpClient client)
	{
		Peer peer = new Peer { stream = client.GetStream() };
		BinaryReader reader = new BinaryReader(peer.stream);
		try
		{
			while (true)
			{
				Wire.Op op = (Wire.Op)reader.ReadByte();
				string text = op == Wire.Op.Connect || op == Wire.Op.CreateRoom || op == Wire.Op.JoinRoom ? reader.ReadString() : null;
				int target = op == Wire.Op.Event ? reader.ReadInt32() : 0;
				byte[] data = op == Wire.Op.CreateRoom || op == Wire.Op.Event ? Wire.ReadBytes(reader) : null;
				lock (sync)
				{
					Take(peer, op, text, target, data);
				}
			}
		}
		catch (IOException)
		{
		}
		lock (sync)
		{
			Console.WriteLine("{0} disconnected.", peer.name);
			Leave(peer);
		}
		client.Close();
	}

	static void Take(Peer peer, Wire.Op op, string text, int target, byte[] data)
	{
		switch (op)
		{
		case Wire.Op.Connect:
			// Ids count up over all connections, whereas Photon numbers actors within each room as
			// they join.
			peer.id = ++lastId;
			peer.name = text;
			Console.WriteLine("{0} connected as player {1}.", text, peer.id);
			Send(peer, Wire.Op.Connect, peer.id);
			break;
		case Wire.Op.CreateRoom:
			if (rooms.ContainsKey(text))
			{
				Send(peer, Wire.Op.JoinFailed);
				break;
			}
			rooms[text] = new Room { name = text, properties = data, master = peer.id };
			Console.WriteLine("{0} made room {1}.", peer.name, text);
			Join(peer, rooms[text]);
			break;
		case Wire.Op.JoinRoom:
			if (!rooms.ContainsKey(text))
			{
				Send(peer, Wire.Op.JoinFailed);
				break;
			}
			Join(peer, rooms[text]);
			break;
		case Wire.Op.LeaveRoom:
			Leave(peer);
			Send(peer, Wire.Op.Left);
			break;
		case Wire.Op.Event:
			if (peer.room == null)
			{
				break;
			}
			foreach (Peer other in peer.room.players)
			{
				if (other != peer && (target == 0 || target == other.id))
				{
					Send(other, Wire.Op.Event, peer.id, data);
				}
			}
			break;
		}
	}

	static void Join(Peer peer, Room room)
	{
		foreach (Peer other in room.players)
		{
			Send(other, Wire.Op.PlayerJoined, peer.id, peer.name);
		}
		room.players.Add(peer);
		peer.room = room;
		List<object> fields = new List<object> { room.name, room.properties, room.master, room.players.Count };
		foreach (Peer player in room.players)
		{
			fields.Add(player.id);
			fields.Add(player.name);
		}
		Send(peer, Wire.Op.Joined, fields.ToArray());
	}

	static void Leave(Peer peer)
	{
		Room room = peer.room;
		if (room == null)
		{
			return;
		}
		// room.master is never changed, so when the master client leaves no other player takes
		// over, while Photon picks a new master client for the players still in the room.
		room.players.Remove(peer);
		peer.room = null;
		foreach (Peer other in room.players)
		{
			Send(other, Wire.Op.PlayerLeft, peer.id);
		}
		if (room.players.Count == 0)
		{
			rooms.Remove(room.name);
		}
	}

	// A peer that is gone is dropped by its own thread.
	static void Send(Peer peer, Wire.Op op, params object[] fields)
	{
		try
		{
			Wire.Send(peer.stream, op, fields);
		}
		catch (IOException)
		{
		}
	}
}
