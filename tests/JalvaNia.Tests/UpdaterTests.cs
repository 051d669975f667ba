using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using DalroTo.Common;
using Xunit;

[Collection("Process")]
public class UpdaterTests : Sandbox
{
	const string ListPath = "downloads/cloudprinterconnector/downloads.txt";
	readonly List<object> events = new List<object>();

	AppUpdater NewUpdater(string listUrl)
	{
		var updater = new AppUpdater(listUrl, Path.Combine(Root, "temp"));
		updater.UpdateAvailable += (s, e) => Add("available " + updater.Version);
		updater.UpToDate += (s, e) => Add("up to date " + updater.Version);
		updater.DownloadingUpdate += (s, e) => Add(e.Percent);
		updater.DownloadingUpdateCompleted += (s, e) => Add("completed");
		updater.ErrorOccurred += (s, e) => Add(e.Exception is WebException ? "WebException" : e.Exception.GetType().Name + ": " + e.Exception.Message);
		return updater;
	}

	void Add(object e) { lock (events) events.Add(e); }

	/// <summary>Waits (at most 10 s) for the count-th final event (not a percentage) and returns it.</summary>
	string WaitForFinal(int count)
	{
		// Copies under the lock, since handlers may add while the test reads.
		Func<string[]> finals = () => { lock (events) return events.OfType<string>().ToArray(); };
		for (int i = 0; i < 500 && finals().Length < count; i++)
			Thread.Sleep(20);
		// Equal rather than at least, so an extra final event fails.
		Assert.Equal(count, finals().Length);
		return finals().Last();
	}

	[Fact]
	public void NewerVersion_IsAvailable_AndTheSetupIsDownloaded()
	{
		using (var server = new CloudServer()) {
			File.WriteAllText(Path.Combine(server.DataDir, ListPath), "99999.1\nJalvaNiaSetup.dmg\n");
			Environment.SetEnvironmentVariable("UPDATE_LIST_URL", server.Url + ListPath);
			using (var updater = NewUpdater("http://127.0.0.1:1/nothing.txt")) {
				updater.CheckForUpdateAsync();
				Assert.Equal("available 99999.1", WaitForFinal(1));
				// The check alone must raise exactly one event and no percentage.
				Assert.Single(events);

				updater.DownloadUpdateAsync();
				Assert.Equal("completed", WaitForFinal(2));
			}
			int[] percents = events.OfType<int>().ToArray();
			Assert.NotEmpty(percents);
			// Percentages must never go down.
			Assert.Equal(percents.OrderBy(p => p), percents);
			Assert.Equal(File.ReadAllBytes(Path.Combine(server.DataDir, "downloads/cloudprinterconnector/JalvaNiaSetup.dmg")),
				File.ReadAllBytes(Path.Combine(Root, "temp", "JalvaNiaSetup.dmg")));
		}
	}

	/// <summary>
	/// The rows cover an older version that is up to date, no server, a list missing its second
	/// line, and a non-numeric version.
	/// </summary>
	[Theory]
	[InlineData("0.0.1\nJalvaNiaSetup.dmg\n", "up to date 0.0.1")]
	[InlineData(null, "WebException")]
	[InlineData("2.0\n", "FormatException: The update list has no setup address in line 2.")]
	[InlineData("two\nJalvaNiaSetup.dmg\n", "FormatException: The update list has no valid version in line 1: 'two'.")]
	public void Check_ReportsUpToDateOrWhatWentWrong(string list, string expected)
	{
		using (var server = new CloudServer()) {
			string url = server.Url + ListPath;
			if (list == null)
				url = "http://127.0.0.1:" + CloudServer.FreePort() + "/downloads.txt";
			else
				File.WriteAllText(Path.Combine(server.DataDir, ListPath), list);
			using (var updater = NewUpdater(url)) {
				updater.CheckForUpdateAsync();
				Assert.Equal(expected, WaitForFinal(1));
			}
		}
	}
}
