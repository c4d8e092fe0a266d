/*
 * Keeps a count for each troop type in GameState.PossibleTroops, readable and writable by Troop or
 * by index into that list. Most methods walk that index range, so they expect PossibleTroops to
 * keep the same entries while armies exist. Armies are combined, subtracted, split off, summed
 * into combat stats, and sent over a PhotonStream.
 */
using UnityEngine;
using System.Collections.Generic;
using System.Collections.ObjectModel;

public class Army : ScriptableObject {

	/// <summary>
	/// Maps each troop to its count. Reading a troop that was never set throws, which is why
	/// InitEmpty, called from the constructor, adds a zero for each possible troop.
	/// </summary>
	protected Dictionary<Troop, int> backend;

	private Army()
    {
		backend = new Dictionary<Troop, int>();
		InitEmpty ();
    }
	public int this[Troop t]
	{
		get{
			return backend[t];
		}
		set{
			backend[t] = value;
		}
	}
	/// <summary>
	/// Index i refers to GameState.PossibleTroops[i], so index order is also the order Serialize
	/// writes counts in.
	/// </summary>
	public int this[int i]
	{
		get{
			return backend[GameState.PossibleTroops[i]];
		}
		set{
			backend[GameState.PossibleTroops[i]] = value;
		}
	}
	public static Army Create()
	{
		Army newArmy = ScriptableObject.CreateInstance<Army> ();
		return newArmy;
	}
	public static Army Create(int[] troopCounts)
	{
		Army newArmy = ScriptableObject.CreateInstance<Army> ();
		// Each array slot maps to the troop at the same index, so the lengths must match exactly.
		if (troopCounts.Length != GameState.PossibleTroops.Count) {
			throw new System.Exception(string.Format("Troop count of {0} doesn't match possible troop count of {1}", troopCounts.Length, GameState.PossibleTroops.Count));
		}
		for (int i = 0; i < troopCounts.Length; ++i) {
			newArmy[i] = troopCounts[i];
		}
		return newArmy;
	}

	private void InitEmpty()
	{
		for (int i = 0; i < GameState.PossibleTroops.Count; ++i) {
			this[i] = 0;
		}
	}
	public int TroopCount()
	{
		int count = 0;
		for (int i = 0; i < GameState.PossibleTroops.Count; ++i) {
			count += this[i];
		}
		return count;
	}
	/// <summary>
	/// Multiplies each count by that troop's attacking or defending stats and sums the results;
	/// e.g. 3 troops with Power 2 add 6 to power.
	/// </summary>
	public Troop.PowerToughness GetPowerToughness(bool onOffense)
	{
		int power = 0;
		int toughness = 0;

		for (int ii = 0; ii < GameState.PossibleTroops.Count; ++ii) {
			Troop troop = GameState.PossibleTroops[ii];
			power += this[ii] * (onOffense ? troop.AttackingStats : troop.DefendingStats).Power;
			toughness += this[ii] * (onOffense ? troop.AttackingStats : troop.DefendingStats).Toughness;
		}
		
		return new Troop.PowerToughness(power, toughness);
	}

	public void AddArmy(Army other)
	{
		Debug.Log ("Adding an army to a base army.");

		for (int i = 0; i < GameState.PossibleTroops.Count; ++i) {
			this[i] += other[i];
		}
	}

	public void SubtractArmy(Army armyToExtract)
	{
		Debug.Log ("Subtracting one army from another.");

		for (int i = 0; i < GameState.PossibleTroops.Count; ++i) {
			if(armyToExtract[i] >  0){
				// The check is made per troop type as the loop runs, so types before the failing
				// one have already been reduced when this throws.
				if(this[i] < armyToExtract[i]){
					throw new System.Exception(string.Format("Army only has {0} {1}, trying to remove {2}", this[i], GameState.PossibleTroops[i].Name, armyToExtract[i]));
				}
				this[i] -= armyToExtract[i];
			}
		}
	}

	public Army ExtractArmy(int maxTroops, bool attacking, bool usePower)
	{
		Army armyToExtract = Army.Create ();
		ReadOnlyCollection<Troop> troopsToExtract = null;

		// Attack-power order is used only when attacking with usePower; every other case uses
		// toughness order.
		if (attacking && usePower) {
			troopsToExtract = GameState.TroopsByAttackPower;
		}

		else{
			troopsToExtract = GameState.PossibleTroopsByToughness;
		}

		int troopTypeId = 0;
		// Empties each type in list order before moving to the next; e.g. with 2 of the first
		// type, 3 of the second and maxTroops 4, it takes 2 and then 2.
		while (maxTroops > 0 && this.TroopCount() > 0) {
			for (Troop roundRobinTroop = troopsToExtract[troopTypeId]; this[roundRobinTroop] > 0 && maxTroops > 0; maxTroops--) {
				Debug.Log (string.Format("Taking a {0} to garrison the fort.", roundRobinTroop.Name));
				this[roundRobinTroop]--;
				armyToExtract[roundRobinTroop]++;
			}
			troopTypeId++;

		}

		Debug.Log(string.Format("Removing an army of size {0} from the attacking army to garrison.", armyToExtract.TroopCount()));
		return armyToExtract;
	}



	public Army Clone()
	{
		Army newArmy = Army.Create ();

		for (int i = 0; i < GameState.PossibleTroops.Count; ++i) {
			newArmy[i] = this[i];
		}
		return newArmy;
	}

	public void Serialize(PhotonStream stream)
	{
		stream.SendNext (GameState.PossibleTroops.Count);

		for (int i = 0; i < GameState.PossibleTroops.Count; ++i) {
			stream.SendNext (this [i]);
		}
	}
	
	public static Army Deserialize(PhotonStream stream)
	{
		Army newArmy = Army.Create ();
		
		// Must read in the same order Serialize wrote: the type count first, then one count per
		// type.
		int troopTypeCountFromServer = (int)stream.ReceiveNext ();

		if (troopTypeCountFromServer != GameState.PossibleTroops.Count) {
			throw new System.Exception("Possible troop count from server doesn't match.");
		}
		
		for (int i = 0; i < troopTypeCountFromServer; ++i) {
			newArmy[i] = (int)stream.ReceiveNext ();
		}
		return newArmy;
	}


}
