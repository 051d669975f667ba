using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace JalvaNia.Tests
{
	[Collection("app")]
	public class InstallTests
	{
		const string Volume = "/Volumes/DalroTo Cloud Printer Connector";

		// A start from the disk image volume copies the bundle to ~/Applications and starts that copy.
		[Fact]
		public void StartFromDiskImageInstallsIntoHomeApplications()
		{
			var bundle = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../src/bin/JalvaNia.app"));
			var home = Path.Combine(Path.GetTempPath(), "JalvaNiaHome" + Guid.NewGuid().ToString("N"));
			var copy = Path.Combine(Volume, "JalvaNia.app");
			var installed = Path.Combine(home, "Applications/JalvaNia.app");
			bool madeVolumes = !Directory.Exists("/Volumes"), madeVolume = !Directory.Exists(Volume);
			Directory.CreateDirectory(Volume);
			Directory.CreateDirectory(home);
			try {
				Assert.Equal(0, Run("cp", "-a", bundle, copy));
				var start = new ProcessStartInfo(Path.Combine(copy, "Contents/MacOS/JalvaNia")) {
					UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
				};
				start.EnvironmentVariables["HOME"] = home;
				start.EnvironmentVariables["XDG_CONFIG_HOME"] = Path.Combine(home, ".config");
				using (var app = Process.Start(start))
					Assert.True(app.WaitForExit(60000));

				Assert.Equal(0, Run("test", "-x", Path.Combine(installed, "Contents/MacOS/JalvaNia")));
			}
			finally {
				// The installed copy runs on (started with /Install); end it before removing its files,
				// and wait until no process named JalvaNia is listed, not even its unreaped remains,
				// or the next start would take itself for a second one.
				foreach (var path in new[] { copy, installed })
					Run("pkill", "-f", path);
				for (int i = 0; i < 100 && Run("pgrep", "-x", "JalvaNia") == 0; i++)
					Thread.Sleep(100);
				Directory.Delete(madeVolume ? Volume : copy, true);
				if (madeVolumes)
					Directory.Delete("/Volumes");
				Directory.Delete(home, true);
			}
		}

		/// <summary>Runs a command to its end; returns its exit code.</summary>
		internal static int Run(string file, params string[] args)
		{
			var start = new ProcessStartInfo(file, string.Join(" ", args.Select(a => "\"" + a + "\""))) { UseShellExecute = false };
			using (var process = Process.Start(start)) {
				process.WaitForExit();
				return process.ExitCode;
			}
		}
	}
}
