// Stand-in for the Unity engine (UnityEngine), not Unity's code: the frame loop, with a terminal
// for a screen. Unity has no such class; the example and the tests drive the loop through it.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;

namespace UnityEngine
{
	public static class Engine
	{
		internal static readonly List<GameObject> objects = new List<GameObject>();
		static readonly ConcurrentQueue<string> lines = new ConcurrentQueue<string>();
		static readonly Dictionary<string, MethodInfo> methods = new Dictionary<string, MethodInfo>();
		static string printed;
		static float printedAt = float.NegativeInfinity;
		static bool answer;

		// The text of the last frame's screen.
		public static string screen { get; private set; }

		// A line as typed on the terminal; each frame takes one.
		public static void Enter(string line)
		{
			lines.Enqueue(line);
		}

		// Reads standard input and runs the loop at about 30 frames a second.
		public static void Run()
		{
			new Thread(() => {
				string line;
				while ((line = Console.ReadLine()) != null)
				{
					Enter(line);
				}
			}) { IsBackground = true }.Start();
			while (true)
			{
				Step();
				Thread.Sleep(33);
			}
		}

		// One frame: the input line, Awake, Start, Update, then OnGUI, and the screen printed when
		// it changed, at most once a second but at once on the frame after an input line.
		public static void Step()
		{
			Time.Advance();
			bool answering = answer;
			string line;
			answer = lines.TryDequeue(out line);
			if (answer)
			{
				Take(line.Trim());
			}
			else
			{
				Input.Take(new string[0]);
			}
			foreach (GameObject gameObject in objects.ToArray())
			{
				if (gameObject.activeSelf)
				{
					Awaken(gameObject);
				}
			}
			foreach (MonoBehaviour behaviour in Live())
			{
				if (!behaviour.started)
				{
					behaviour.started = true;
					Call(behaviour, "Start");
				}
			}
			foreach (MonoBehaviour behaviour in Live())
			{
				if (behaviour.started)
				{
					Call(behaviour, "Update");
				}
			}
			GUI.Begin();
			foreach (MonoBehaviour behaviour in Live())
			{
				if (behaviour.started)
				{
					GUI.enabled = true;
					Call(behaviour, "OnGUI");
				}
			}
			screen = GUI.End();
			if (screen != printed && (answering || Time.time - printedAt >= 1f))
			{
				printed = screen;
				printedAt = Time.time;
				Console.Write((Console.IsOutputRedirected ? "" : "\x1b[H\x1b[2J") + "---- Toroto ----\n" + screen);
			}
		}

		// "mouse B X Y" presses a mouse button; "N" presses control N, "N text" sets it to the text.
		static void Take(string line)
		{
			try
			{
				int space = line.IndexOf(' ');
				if (!Input.Take(line.Split(' ')) && line.Length > 0)
				{
					GUI.Take(int.Parse(space < 0 ? line : line.Substring(0, space)), space < 0 ? "" : line.Substring(space + 1));
				}
			}
			catch (FormatException)
			{
				Debug.Log("Can't read the input line: " + line);
			}
		}

		internal static void Awaken(GameObject gameObject)
		{
			foreach (Component component in gameObject.components.ToArray())
			{
				MonoBehaviour behaviour = component as MonoBehaviour;
				if (behaviour != null && !behaviour.awoken && gameObject.activeSelf)
				{
					behaviour.awoken = true;
					Call(behaviour, "Awake");
				}
			}
		}

		// The awoken behaviours of the active objects, in the order they were made.
		static IEnumerable<MonoBehaviour> Live()
		{
			foreach (GameObject gameObject in objects.ToArray())
			{
				foreach (Component component in gameObject.components.ToArray())
				{
					MonoBehaviour behaviour = component as MonoBehaviour;
					if (behaviour != null && behaviour.awoken && gameObject.activeSelf)
					{
						yield return behaviour;
					}
				}
			}
		}

		// Sends a message to every live behaviour that has a method of that name.
		public static void Broadcast(string method, params object[] args)
		{
			foreach (MonoBehaviour behaviour in Live())
			{
				Call(behaviour, method, args);
			}
		}

		// Calls the target's method of that name, public or not, if it has one; what it throws is logged.
		public static void Call(Component target, string method, params object[] args)
		{
			string key = target.GetType().FullName + "." + method;
			MethodInfo info;
			if (!methods.TryGetValue(key, out info))
			{
				info = target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
				methods[key] = info;
			}
			if (info != null)
			{
				Invoke(info, target, args);
			}
		}

		public static void Invoke(MethodInfo info, object target, object[] args)
		{
			try
			{
				info.Invoke(target, args);
			}
			catch (TargetInvocationException e)
			{
				Debug.Log(e.InnerException);
			}
		}
	}
}
