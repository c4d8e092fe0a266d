/*
 * Carries what clients see of one fort and moves it through a PhotonStream: Serialize writes the
 * fields in a fixed order and Deserialize reads them back in that same order, so the two must
 * change together.
 */
using UnityEngine;

//what the clients get to know about a fort
public struct FortPublicData {
	public Vector2 position;
	public Vector2 dimensions;
	public string ownerName;
	public int maxTroops;
	public Army garrisonedTroops;
	public System.Guid guid { get; private set; }

	public int garrisonedTroopCount {
		get {
			return garrisonedTroops.TroopCount();
		}
	}

	public void SetGuid(System.Guid guidIn) {
		guid = guidIn;
	}

	public void Serialize(PhotonStream stream) {
		stream.SendNext(position);
		stream.SendNext(dimensions);
		stream.SendNext(ownerName);
		stream.SendNext(maxTroops);
		// The Guid travels as its string form, which Deserialize turns back into a Guid with new
		// Guid(string).
		stream.SendNext(guid.ToString());
		garrisonedTroops.Serialize(stream);
	}

	public static FortPublicData Deserialize(PhotonStream stream) {
		FortPublicData fort = new FortPublicData();
		fort.position = (Vector2)stream.ReceiveNext();
		fort.dimensions = (Vector2)stream.ReceiveNext();
		fort.ownerName = (string)stream.ReceiveNext();
		fort.maxTroops = (int)stream.ReceiveNext();
		fort.SetGuid(new System.Guid((string)stream.ReceiveNext()));
		fort.garrisonedTroops = Army.Deserialize(stream);
		return fort;
	}
}
