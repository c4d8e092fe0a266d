/*
 * Holds one fort's state on the game side: position, size, owner, a new guid, the garrison Army
 * and a troop cap. Create builds a fort with an empty garrison; GetPublicData copies the fields,
 * with a Clone of the garrison, into a FortPublicData. GetPT and TakeArmyDamage serve combat:
 * damage removes whole troops, type by type, in GameState.PossibleTroopsByToughness order.
 */
using UnityEngine;
using System.Collections.ObjectModel;

public class FortData : ScriptableObject {
    //serializeable data: position, dimensions, owner, troops?
    public Vector2 position;
    public Vector2 dimensions;
    /// <summary>
    /// Read through owner, so owner must be set before this is used; Create does so.
    /// </summary>
    public string ownerName {
    	get {
    		return owner.username;
    	}
    }
    public System.Guid guid;
    public Army garrisonedTroops;
    /// <summary>
    /// Every fort starts with the same cap.
    /// </summary>
    public int maxTroops = GameState.Fort_StartingMaxTroops;
    
    //not serializable
    public int garrisonedTroopCount {
    	get {
    		return garrisonedTroops.TroopCount();
    	}
    }
    public PlayerData owner;
    
    
    public static FortData Create(Vector2 posIn, Vector2 dimIn, PlayerData ownerIn) {
    	FortData me = ScriptableObject.CreateInstance<FortData>();
    	me.position = posIn;
    	me.dimensions = dimIn;
    	me.owner = ownerIn;
    	me.guid = System.Guid.NewGuid();
		me.garrisonedTroops = Army.Create();
    	return me;
    }
    
    public FortPublicData GetPublicData() {
    	FortPublicData me = new FortPublicData();
    	me.position = position;
    	me.dimensions = dimensions;
    	me.ownerName = ownerName;
    	me.maxTroops = maxTroops;
		me.garrisonedTroops = garrisonedTroops.Clone();
    	me.SetGuid(guid);
    	return me;
    }

	/// <summary>
	/// Combined power and toughness of the garrison, computed by the Army.
	/// </summary>
	public Troop.PowerToughness GetPT() {
		return garrisonedTroops.GetPowerToughness(false);
	}
	
	/// <summary>
	/// Each troop of the current type costs its full toughness in power; once the remaining power
	/// is below that toughness, it is dropped. With power 7 and a first type of toughness 3 with 2
	/// troops: 7 to 4 to 1, both die; at the next type with toughness 5, 1 is below 5, power
	/// becomes 0 and the loop ends.
	/// </summary>
	public void TakeArmyDamage(int power) {
		//find which troop is best being used for it, spread damage out to other troops
		//if necessary.
		ReadOnlyCollection<Troop> troopsByBest = GameState.PossibleTroopsByToughness;
		int index = 0;
		Debug.Log(string.Format("Fort is taking {0} points of army damage.", power));
		while(power > 0 && garrisonedTroopCount > 0) {
			Troop currentTroop = troopsByBest[index];
			Debug.Log(string.Format("Toughness of {3} is {0}, unit toughness is {1}, army has {2} of them",
									 currentTroop.DefendingStats.Toughness,
									 currentTroop.DefendingToughnessPerCost,
									 garrisonedTroops[currentTroop],
									 currentTroop.Name));
			while(power > 0 && (garrisonedTroops[currentTroop] > 0)) {
				//how many troops die?
				if(power >= currentTroop.DefendingStats.Toughness) {
					power -= currentTroop.DefendingStats.Toughness;
					//discard the troops
					garrisonedTroops[currentTroop]--;
					Debug.Log(string.Format("Fort lost 1 {0}, remaining power is {1}", currentTroop.Name, power));
				} else {
					//not enough power, stop now
					power = 0;
				}
			}
			// Moves to the next troop type once the current one is gone or the power is used up.
			index++;
		}
		
		Debug.Log(string.Format("Fort garrison done taking damage, remaining power is {0}, troop count is {1}", power, garrisonedTroops.TroopCount()));
	}
}
