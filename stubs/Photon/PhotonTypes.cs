// Stand-in for Photon Unity Networking (PUN 1.x), not Photon's code: the types that Toroto's
// scripts use beside PhotonNetwork.
using System.Collections.Generic;
using UnityEngine;

namespace Photon
{
	public class MonoBehaviour : UnityEngine.MonoBehaviour
	{
		public PhotonView photonView
		{
			get { return GetComponent<PhotonView>(); }
		}
	}
}

namespace ExitGames.Client.Photon
{
	public class Hashtable : Dictionary<object, object>
	{
	}
}

// A scene view: the same viewID in every process. Views count from their Awake on.
public class PhotonView : Photon.MonoBehaviour
{
	internal static readonly List<PhotonView> views = new List<PhotonView>();

	public int viewID;
	public Component observed;

	void Awake()
	{
		views.Add(this);
	}

	public void RPC(string methodName, PhotonPlayer targetPlayer, params object[] parameters)
	{
		PhotonNetwork.RPC(this, methodName, targetPlayer, parameters);
	}
}

// One object for each player in a process.
public class PhotonPlayer
{
	public readonly int ID;
	public string name;

	// PUN's form; the stand-in knows its local player by reference.
	public PhotonPlayer(bool isLocal, int actorID, string name)
	{
		ID = actorID;
		this.name = name;
	}
}

public class Room
{
	public string name;
	public ExitGames.Client.Photon.Hashtable customProperties;
	internal int masterClientId;
	internal List<PhotonPlayer> players;
}

public class PhotonMessageInfo
{
	public readonly PhotonPlayer sender;

	// PUN's form; the scripts read only the sender.
	public PhotonMessageInfo(PhotonPlayer player, int timestamp, PhotonView view)
	{
		sender = player;
	}
}

public class PhotonStream
{
	internal readonly List<object> values;
	int next;

	public bool isWriting { get; private set; }

	public PhotonStream(bool write, object[] incomingData)
	{
		isWriting = write;
		values = new List<object>(incomingData ?? new object[0]);
	}

	public void SendNext(object obj)
	{
		values.Add(obj);
	}

	public object ReceiveNext()
	{
		return values[next++];
	}
}

public enum DisconnectCause
{
	ExceptionOnConnect
}
