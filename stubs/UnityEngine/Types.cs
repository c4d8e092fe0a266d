// Stand-in for the Unity engine (UnityEngine), not Unity's code: its value types, the screen,
// the clock, the mouse and the player log.
using System;
using System.Diagnostics;
using System.Globalization;

namespace UnityEngine
{
	public struct Vector2
	{
		public float x;
		public float y;

		public Vector2(float x, float y)
		{
			this.x = x;
			this.y = y;
		}

		public static Vector2 zero { get { return new Vector2(0f, 0f); } }

		public float magnitude { get { return (float)Math.Sqrt(x * x + y * y); } }

		public Vector2 normalized
		{
			get
			{
				float length = magnitude;
				return length > 1E-05f ? this / length : zero;
			}
		}

		public static Vector2 operator +(Vector2 a, Vector2 b) { return new Vector2(a.x + b.x, a.y + b.y); }
		public static Vector2 operator -(Vector2 a, Vector2 b) { return new Vector2(a.x - b.x, a.y - b.y); }
		public static Vector2 operator *(Vector2 a, float d) { return new Vector2(a.x * d, a.y * d); }
		public static Vector2 operator /(Vector2 a, float d) { return new Vector2(a.x / d, a.y / d); }

		public override string ToString()
		{
			return ToString("F1");
		}

		public string ToString(string format)
		{
			return string.Format("({0}, {1})", x.ToString(format, CultureInfo.InvariantCulture), y.ToString(format, CultureInfo.InvariantCulture));
		}
	}

	public struct Vector3
	{
		public float x;
		public float y;
		public float z;

		public Vector3(float x, float y, float z)
		{
			this.x = x;
			this.y = y;
			this.z = z;
		}
	}

	public struct Rect
	{
		public float x;
		public float y;
		public float width;
		public float height;

		public Rect(float x, float y, float width, float height)
		{
			this.x = x;
			this.y = y;
			this.width = width;
			this.height = height;
		}
	}

	public static class Mathf
	{
		public static float Abs(float f)
		{
			return Math.Abs(f);
		}

		public static float Clamp(float value, float min, float max)
		{
			return Math.Max(min, Math.Min(max, value));
		}
	}

	// One fixed window size.
	public static class Screen
	{
		public static int width { get { return 1024; } }
		public static int height { get { return 768; } }
	}

	// Real seconds: time is when this frame began, deltaTime how long the last frame took.
	public static class Time
	{
		static readonly Stopwatch clock = Stopwatch.StartNew();

		public static float time { get; private set; }
		public static float deltaTime { get; private set; }

		internal static void Advance()
		{
			float now = (float)clock.Elapsed.TotalSeconds;
			deltaTime = now - time;
			time = now;
		}
	}

	// The mouse, pressed from the terminal with "mouse B X Y": down for one frame, up on the next.
	public static class Input
	{
		static int buttonDown = -1;
		static int buttonUp = -1;

		public static Vector3 mousePosition { get; private set; }

		public static bool GetMouseButtonDown(int button)
		{
			return button == buttonDown;
		}

		public static bool GetMouseButtonUp(int button)
		{
			return button == buttonUp;
		}

		internal static bool Take(string[] words)
		{
			buttonUp = buttonDown;
			buttonDown = -1;
			if (words.Length != 4 || words[0] != "mouse")
			{
				return false;
			}
			mousePosition = new Vector3(float.Parse(words[2], CultureInfo.InvariantCulture), float.Parse(words[3], CultureInfo.InvariantCulture), 0f);
			buttonDown = int.Parse(words[1]);
			return true;
		}
	}

	// The player log goes to standard error.
	public static class Debug
	{
		public static void Log(object message)
		{
			Console.Error.WriteLine(message);
		}
	}
}
