// Part of the Photon stand-ins, not Photon's code: the messages that the PUN stand-in and the
// Photon server stand-in exchange over TCP. Each is an Op byte and its fields, sent in one write.
using System.IO;

static class Wire
{
	// Client to server: Connect(name), CreateRoom(room, properties), JoinRoom(room), LeaveRoom,
	// Event(target actor or 0 for all others, payload).
	// Server to client: Connect(actor), Joined(room, properties, master, count, (actor, name)...),
	// JoinFailed, Left, Event(sender actor, payload), PlayerJoined(actor, name), PlayerLeft(actor).
	public enum Op : byte { Connect = 1, CreateRoom, JoinRoom, LeaveRoom, Event, Joined, JoinFailed, Left, PlayerJoined, PlayerLeft }

	// Fields are ints, strings and byte arrays.
	public static void Send(Stream stream, Op op, params object[] fields)
	{
		MemoryStream buffer = new MemoryStream();
		BinaryWriter writer = new BinaryWriter(buffer);
		writer.Write((byte)op);
		foreach (object field in fields)
		{
			if (field is int)
			{
				writer.Write((int)field);
			}
			else if (field is string)
			{
				writer.Write((string)field);
			}
			else
			{
				WriteBytes(writer, (byte[])field);
			}
		}
		lock (stream)
		{
			buffer.WriteTo(stream);
		}
	}

	public static void WriteBytes(BinaryWriter writer, byte[] bytes)
	{
		writer.Write(bytes.Length);
		writer.Write(bytes);
	}

	public static byte[] ReadBytes(BinaryReader reader)
	{
		return reader.ReadBytes(reader.ReadInt32());
	}
}
