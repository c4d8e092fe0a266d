// Stand-in for the Unity engine's immediate-mode GUI (IMGUI), not Unity's code, in place of the
// renderer: each frame's controls are numbered in the order drawn and shown as lines of text.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace UnityEngine
{
	public static class GUI
	{
		public static bool enabled = true;
		/// <summary>
		/// Never read here; in Unity, the GUI of scripts with lower depth draws on top.
		/// </summary>
		public static int depth;

		static readonly StringBuilder screen = new StringBuilder();
		static List<string> row;
		static int count;
		static int target = -1;
		static string text;

		internal static void Take(int number, string input)
		{
			target = number;
			text = input;
		}

		internal static void Begin()
		{
			screen.Clear();
			count = 0;
		}

		internal static string End()
		{
			target = -1;
			return screen.ToString();
		}

		// Numbers the next control; the input line's text when the line is for it and it is enabled.
		internal static string Control()
		{
			count++;
			return count == target && enabled ? text : null;
		}

		internal static void Show(string shown)
		{
			Put(string.Format("[{0}] {1}{2}", count, shown, enabled ? "" : " (disabled)"));
		}

		internal static void Put(string item)
		{
			if (row != null)
			{
				row.Add(item);
			}
			else
			{
				screen.AppendLine(item);
			}
		}

		internal static void BeginRow()
		{
			row = new List<string>();
		}

		internal static void EndRow()
		{
			screen.AppendLine(string.Join("  ", row));
			row = null;
		}
	}

	public sealed class GUILayoutOption
	{
	}

	public static class GUILayout
	{
		/// <summary>
		/// The layout options carry nothing and are never read, so sizes and expansion have no
		/// effect here.
		/// </summary>
		public static GUILayoutOption ExpandWidth(bool expand) { return new GUILayoutOption(); }
		public static GUILayoutOption Width(float width) { return new GUILayoutOption(); }
		public static GUILayoutOption Height(float height) { return new GUILayoutOption(); }

		/// <summary>
		/// Areas and scroll views do nothing here and BeginScrollView returns the position
		/// unchanged, unlike Unity, which clips and scrolls them.
		/// </summary>
		public static void BeginArea(Rect screenRect) { }
		public static void EndArea() { }
		public static void BeginHorizontal(params GUILayoutOption[] options) { GUI.BeginRow(); }
		public static void EndHorizontal() { GUI.EndRow(); }
		public static Vector2 BeginScrollView(Vector2 scrollPosition, bool alwaysShowHorizontal, bool alwaysShowVertical, params GUILayoutOption[] options) { return scrollPosition; }
		public static void EndScrollView() { }

		public static void Label(string text, params GUILayoutOption[] options)
		{
			GUI.Put(text);
		}

		public static bool Button(string text, params GUILayoutOption[] options)
		{
			bool pressed = GUI.Control() != null;
			GUI.Show("<" + text + ">");
			return pressed;
		}

		public static bool Toggle(bool value, string text, params GUILayoutOption[] options)
		{
			if (GUI.Control() != null)
			{
				value = !value;
			}
			GUI.Show((value ? "[x] " : "[ ] ") + text);
			return value;
		}

		public static string TextField(string text, int maxLength, params GUILayoutOption[] options)
		{
			string input = GUI.Control();
			if (input != null)
			{
				text = input.Length > maxLength ? input.Substring(0, maxLength) : input;
			}
			GUI.Show("\"" + text + "\"");
			return text;
		}

		public static float HorizontalSlider(float value, float leftValue, float rightValue, params GUILayoutOption[] options)
		{
			return Slider(value, leftValue, rightValue);
		}

		public static float VerticalSlider(float value, float topValue, float bottomValue, params GUILayoutOption[] options)
		{
			return Slider(value, topValue, bottomValue);
		}

		static float Slider(float value, float from, float to)
		{
			string input = GUI.Control();
			if (input != null)
			{
				value = Mathf.Clamp(float.Parse(input, CultureInfo.InvariantCulture), Math.Min(from, to), Math.Max(from, to));
			}
			GUI.Show(string.Format(CultureInfo.InvariantCulture, "slider {0:F2} ({1} to {2})", value, from, to));
			return value;
		}

		// The input text is a choice's name or number.
		public static int SelectionGrid(int selected, string[] texts, int xCount, params GUILayoutOption[] options)
		{
			string input = GUI.Control();
			if (input != null)
			{
				selected = Array.IndexOf(texts, input) >= 0 ? Array.IndexOf(texts, input) : int.Parse(input);
			}
			StringBuilder shown = new StringBuilder();
			for (int i = 0; i < texts.Length; i++)
			{
				shown.Append(i == 0 ? "{" : "|").Append(i == selected ? "*" + texts[i] + "*" : texts[i]);
			}
			GUI.Show(shown.Append("}").ToString());
			return selected;
		}
	}
}
