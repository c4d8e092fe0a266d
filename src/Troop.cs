/// <summary>
/// A troop type's price and its attack and defence stats; the per-cost properties divide one stat
/// by CostToPurchase as a float, so an Archer attacking gives 4 / 20 = 0.2.
/// </summary>
public class Troop {
	public struct PowerToughness {
		public int Power;
		public int Toughness;

		public PowerToughness(int power, int toughness) {
			Power = power;
			Toughness = toughness;
		}
	}

	public string Name;
	public int CostToPurchase;
	public PowerToughness AttackingStats;
	public PowerToughness DefendingStats;

	public float AttackingPowerPerCost {
		get {
			return (float)AttackingStats.Power / CostToPurchase;
		}
	}

	public float DefendingToughnessPerCost {
		get {
			return (float)DefendingStats.Toughness / CostToPurchase;
		}
	}
}
