/*
 * Converts troop-count arrays and Vector2 text to strings and back.
 */
using System.Globalization;
using System.Linq;

public static class Parser {
	//"1,0,2" for the troop counts sent in RPCs
	public static string IntArrayToString(int[] values) {
		return string.Join(",", values);
	}

	public static int[] StringToIntArray(string valuesAsString) {
		// An empty string splits into one empty part, which int.Parse rejects with
		// FormatException.
		return valuesAsString.Split(',').Select(value => int.Parse(value)).ToArray();
	}

	//reads back what Vector2.ToString("F3") writes: "(1.000, -2.500)"
	public static UnityEngine.Vector2 Vector2(string vectorAsString) {
		// "(1.000, -2.500)" trims to "1.000, -2.500" and splits into two parts; float.Parse skips
		// the leading space of the second.
		string[] parts = vectorAsString.Trim('(', ')').Split(',');
		if (parts.Length != 2) {
			throw new System.FormatException(string.Format("\"{0}\" isn't a Vector2.", vectorAsString));
		}
		return new UnityEngine.Vector2(float.Parse(parts[0], CultureInfo.InvariantCulture), float.Parse(parts[1], CultureInfo.InvariantCulture));
	}
}
