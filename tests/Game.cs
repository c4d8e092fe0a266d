using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Each job test: the Photon server stand-in on a free loopback port (one for the run), the game's
// server as the example's child process in its server scene (one for each test), and the
// client's scene as the example builds it, stepped in this process (one for the run).
public abstract class Game : IDisposable
{
	static ClientServerBridge scene;
	protected readonly Child server;

	protected Game()
	{
		if (scene == null)
		{
			// Port 0 lets the system pick a free loopback port.
			TcpListener photon = new TcpListener(IPAddress.Loopback, 0);
			photon.Start();
			Environment.SetEnvironmentVariable("PHOTON_SERVER", "127.0.0.1:" + ((IPEndPoint)photon.LocalEndpoint).Port);
			new Thread(() => PhotonServer.Serve(photon)) { IsBackground = true }.Start();
			scene = Scene.Build(false);
			Step(() => Engine.screen != null && Engine.screen.Contains("<Server>"));
			Press("<Client>");
			Step(() => client.gameObject.activeSelf && Engine.screen.Contains("<Login>"));
		}
		server = new Child("server");
		// The test may only log in once the server has made its room.
		server.WaitFor(() => server.log.Contains("Room name: liveTest1"));
	}

	protected static Client client
	{
		get { return scene.client; }
	}

	public void Dispose()
	{
		if (client.IsLoggedIn)
		{
			client.Logout();
		}
		if (PhotonNetwork.connected)
		{
			PhotonNetwork.Disconnect();
		}
		// The scene is shared by the next test, so the client must be fully disconnected before
		// the server is killed.
		Step(() => !client.IsConnected && !client.connecting);
		Engine.Step();
		Engine.Step();
		server.Dispose();
	}

	// Steps the client's frame loop until the condition holds.
	protected static void Step(Func<bool> until, double seconds = 15)
	{
		Stopwatch watch = Stopwatch.StartNew();
		while (!until())
		{
			// Checked before each frame, so a condition that already holds steps no frames.
			Assert.True(watch.Elapsed.TotalSeconds < seconds, "Timed out on the screen:\n" + Engine.screen);
			Engine.Step();
			Thread.Sleep(10);
		}
	}

	// A line typed on the client's terminal, and two frames: the one that takes it and the next.
	protected static void Enter(string line)
	{
		Engine.Enter(line);
		Engine.Step();
		Engine.Step();
	}

	protected static void Press(string text, params string[] after)
	{
		Enter(Control(Engine.screen, text, after));
	}

	protected static void Login(string name, string password)
	{
		Enter(Control(Engine.screen, "\"", "Name:") + " " + name);
		Enter(Control(Engine.screen, "\"", "Password:") + " " + password);
		Press("<Login>");
	}

	// The number of the first control that shows the text, after the lines that show each of after.
	public static string Control(string screen, string text, params string[] after)
	{
		int from = 0;
		foreach (string line in after)
		{
			// Each line of after is searched from where the one before was found, so they must
			// appear in that order.
			from = screen.IndexOf(line, from);
			Assert.True(from >= 0, string.Format("No \"{0}\" on the screen:\n{1}", line, screen));
		}
		// The text must follow its "[n] " on the same line with no other "[n]" between. In "[3]
		// <Login>" this gives "3".
		Match match = Regex.Match(screen.Substring(from), @"\[(\d+)\] (?:(?!\[\d+\]).)*?" + Regex.Escape(text));
		Assert.True(match.Success, string.Format("No control \"{0}\" on the screen:\n{1}", text, screen));
		return match.Groups[1].Value;
	}
}

// The example in a process of its own: its screens on standard output, its log on standard error.
public class Child : IDisposable
{
	readonly Process process;
	readonly StringBuilder output = new StringBuilder();
	readonly StringBuilder errors = new StringBuilder();

	public Child(string arguments)
	{
		ProcessStartInfo start = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "Example.dll") + " " + arguments);
		start.RedirectStandardInput = true;
		start.RedirectStandardOutput = true;
		start.RedirectStandardError = true;
		process = Process.Start(start);
		// At the end of the stream e.Data is null, which appends an empty line.
		process.OutputDataReceived += (sender, e) => { lock (output) { output.AppendLine(e.Data); } };
		process.ErrorDataReceived += (sender, e) => { lock (errors) { errors.AppendLine(e.Data); } };
		process.BeginOutputReadLine();
		process.BeginErrorReadLine();
	}

	public string log
	{
		get { lock (errors) { return errors.ToString(); } }
	}

	// The last screen printed.
	public string screen
	{
		get
		{
			lock (output)
			{
				string all = output.ToString();
				// Before any header is printed, LastIndexOf gives -1 and the whole output is
				// returned.
				return all.Substring(Math.Max(0, all.LastIndexOf("---- Toroto ----")));
			}
		}
	}

	public void Enter(string line)
	{
		process.StandardInput.WriteLine(line);
	}

	public void Press(string text, params string[] after)
	{
		Enter(Game.Control(screen, text, after));
	}

	public void Login(string name)
	{
		WaitFor(() => screen.Contains("<Server>"));
		Press("<Client>");
		WaitFor(() => screen.Contains("<Login>"));
		Enter(Game.Control(screen, "\"", "Name:") + " " + name);
		Enter(Game.Control(screen, "\"", "Password:") + " secret");
		Press("<Login>");
		WaitFor(() => screen.Contains("Logged in as " + name));
	}

	public void WaitFor(Func<bool> condition, double seconds = 15)
	{
		Stopwatch watch = Stopwatch.StartNew();
		while (!condition())
		{
			Assert.True(watch.Elapsed.TotalSeconds < seconds, "Timed out on the screen:\n" + screen + "\nand the log:\n" + log);
			Thread.Sleep(50);
		}
	}

	public void Dispose()
	{
		if (!process.HasExited)
		{
			process.Kill();
		}
		// Waits even after Kill, so the process is gone before the next test starts its own.
		process.WaitForExit();
	}
}
