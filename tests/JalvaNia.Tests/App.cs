using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace JalvaNia.Tests
{
	/// <summary>
	/// The built app bundle run as a process against the stand-in server and printers, with its
	/// own home, settings, temp and printers folders; driven by stdin commands, read by screen lines.
	/// </summary>
	public sealed class App : IDisposable
	{
		public const string Product = "DalroTo Cloud Printer Connector";

		public readonly string Temp = Path.Combine(Path.GetTempPath(), "JalvaNiaApp" + Guid.NewGuid().ToString("N"));
		public readonly CloudServer Server = new CloudServer();
		readonly List<string> lines = new List<string>();
		readonly List<Process> launched = new List<Process>();
		int next;
		bool serverStopped;

		public Process Process { get; private set; }

		public App()
		{
			foreach (var dir in new[] { "home", "config", "tmp", "bin", "printers/Office", "printers/Laser" })
				Directory.CreateDirectory(Dir(dir));
		}

		public string Dir(string name) => Path.Combine(Temp, name);

		/// <summary>A file of the sample account on the running server.</summary>
		public string Data(string name) => Path.Combine(Server.DataDir, "demo", name);

		public string Log => File.ReadAllText(Dir("home/Library/Logs/JalvaNia.log"));

		/// <summary>Writes a setup file for /Patch: ServerName of the server, then the given lines.</summary>
		public string Setup(params string[] lines)
		{
			File.WriteAllLines(Dir("setup.txt"), new[] { "ServerName=" + Server.Url }.Concat(lines));
			return Dir("setup.txt");
		}

		public Process Launch(params string[] args)
		{
			var start = new ProcessStartInfo(Path.Combine(CloudServer.RepoRoot, "src/bin/JalvaNia.app/Contents/MacOS/JalvaNia"), string.Join(" ", args.Select(a => "\"" + a + "\""))) {
				UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
				StandardOutputEncoding = Encoding.UTF8,
			};
			var env = start.EnvironmentVariables;
			env["HOME"] = Dir("home");
			env["XDG_CONFIG_HOME"] = Dir("config");
			env["TMPDIR"] = Dir("tmp");
			env["PRINTERS_DIR"] = Dir("printers");
			env["PATH"] = Dir("bin") + ":" + Path.Combine(CloudServer.RepoRoot, "stubs/printer") + ":" + env["PATH"];
			env["UPDATE_LIST_URL"] = Server.Url + "downloads/cloudprinterconnector/downloads.txt";
			var process = Process.Start(start);
			launched.Add(process);
			return process;
		}

		/// <summary>Starts signed in to the sample account, with no job waiting; returns once active.</summary>
		public void StartSignedIn()
		{
			File.Delete(Data("folders/office/welcome.txt"));
			Start("/Patch", Setup("UserName=demo", "Password=demo123"));
			WaitFor("^status: menubar_icon_active_18x18 \\| " + Product + " - Active$");
		}

		public void StopServer()
		{
			serverStopped = true;
			Server.Dispose();
		}

		public void Start(params string[] args)
		{
			Process = Launch(args);
			Process.OutputDataReceived += (s, e) => Add(e.Data);
			Process.ErrorDataReceived += (s, e) => Add(e.Data == null ? null : "stderr: " + e.Data);
			Process.BeginOutputReadLine();
			Process.BeginErrorReadLine();
		}

		void Add(string line)
		{
			if (line != null)
				lock (lines) {
					lines.Add(line);
					Monitor.PulseAll(lines);
				}
		}

		public void Send(string command)
		{
			Process.StandardInput.WriteLine(command);
			Process.StandardInput.Flush();
		}

		/// <summary>
		/// Waits (15 s at most) until each pattern matches a line not yet taken, in any order, and
		/// takes the lines up to the last of them; returns the lines taken.
		/// </summary>
		public List<string> WaitFor(params string[] patterns)
		{
			var until = DateTime.UtcNow.AddSeconds(15);
			lock (lines)
				while (true) {
					var found = patterns.Select(p => lines.FindIndex(next, l => Regex.IsMatch(l, p))).ToArray();
					if (found.All(i => i >= 0)) {
						var taken = lines.GetRange(next, found.Max() + 1 - next);
						next = found.Max() + 1;
						return taken;
					}
					var left = until - DateTime.UtcNow;
					if (left <= TimeSpan.Zero)
						throw new Xunit.Sdk.XunitException("Screen lines missing: " + string.Join(" ; ", patterns.Where((p, i) => found[i] < 0))
							+ "\nScreen since line " + next + ":\n" + string.Join("\n", lines.Skip(next)));
					Monitor.Wait(lines, left);
				}
		}

		public void Dispose()
		{
			foreach (var process in launched)
				try {
					if (!process.HasExited)
						process.Kill();
					process.WaitForExit(5000);
				} catch (InvalidOperationException) {
				}
			if (!serverStopped)
				Server.Dispose();
			Directory.Delete(Temp, true);
		}
	}
}
