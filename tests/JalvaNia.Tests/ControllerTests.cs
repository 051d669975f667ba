using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using Cortado.CloudPrinting;
using Xunit;
using static Cortado.CloudPrinting.AppStatus;
using static Cortado.CloudPrinting.UIController;

/// <summary>
/// Runs apart from other tests that rewrite environment variables or Logic.
/// </summary>
[Collection("Process")]
public class ControllerTests : Sandbox
{
	[Fact]
	public void PrintCycle_PrintsEachJobOnItsPrinter_DeletesItAndWaits()
	{
		using (var server = new CloudServer()) {
			Directory.CreateDirectory(Path.Combine(PrintersDir, "Office"));
			Directory.CreateDirectory(Path.Combine(PrintersDir, "Laser"));
			var controller = NewController(server.Url);
			var recorder = new Recorder(controller);

			controller.Start();
			recorder.WaitFor(REFRESH);

			// Only statuses are compared. One full cycle ends with deleting the printed job, a
			// second query and REFRESH.
			Assert.Equal(new object[] { AUTHENTICATE, RETRIEVAL_DEFAULT_PRINTER_SETTINGS, QUERY, PRINTSERVICE, WAIT, DELETE_FILE, QUERY, REFRESH },
				recorder.Events.Where(e => e is AppStatus).ToArray());
			Assert.Equal("Office", controller.MainConfiguration.GetFirstPrinter().Name);
			// Read from the saved settings file, so this proves the cycle stored the server's
			// printer list with its folder names.
			Assert.Equal("laser", Configuration.LoadFromFile().Printers[1].Folder);
			// One queue count per printer, in server order: Office has one job, Laser none.
			Assert.Equal(new[] { "1 Office", "0 Laser" }, recorder.All<PrinterProgressQueueEventArgs>().Select(e => e.Count + " " + e.Printer));
			var sent = Assert.Single(recorder.All<FileWasSentToPrinterEventArgs>());
			Assert.Equal("welcome.txt Office", Cortado.StringUtils.CleanFilename(sent.Document) + " " + sent.Printer);
			Assert.Equal(File.ReadAllText(Path.Combine(CloudServer.RepoRoot, "stubs/CloudPrintServer/data/demo/folders/office/welcome.txt")),
				File.ReadAllText(Path.Combine(PrintersDir, "Office", "welcome.txt")));
			Assert.False(File.Exists(Path.Combine(server.DataDir, "demo/folders/office/welcome.txt")));
			Assert.Empty(recorder.All<System.Exception>());

			// Written straight into the running server's data copy. The upper-case .PDF extension
			// must still be printed.
			File.WriteAllText(Path.Combine(server.DataDir, "demo/folders/laser/Next.PDF"), "%PDF");
			controller.RefreshNow();
			// Counts are cumulative over the recording, so 2 means the cycle started by RefreshNow
			// has finished.
			recorder.WaitFor(REFRESH, 2);
			Assert.True(File.Exists(Path.Combine(PrintersDir, "Laser", "Next.PDF")));

			controller.Stop();
			Assert.Equal(INACTIVE, Logic.AppStatus);
			Assert.Equal(INACTIVE, recorder.Events.Last());
		}
	}

	/// <summary>
	/// Expected is the NotConfiguredException type name, or the HTTP status name for a refused
	/// login.
	/// </summary>
	[Theory]
	[InlineData(false, "demo", "demo123", "ServerName")]
	[InlineData(true, "", "demo123", "UserName")]
	[InlineData(true, "demo", "", "UserPassword")]
	[InlineData(true, "demo", "wrong", "Unauthorized")]
	public void MissingOrRefusedLogin_IsReportedOnce_AndStopsForRestart(bool serverSet, string user, string password, string expected)
	{
		using (var server = new CloudServer()) {
			var controller = NewController(serverSet ? server.Url : "", user, password);
			var recorder = new Recorder(controller);

			controller.Start();
			recorder.WaitFor(INACTIVE);

			var error = Assert.Single(recorder.All<System.Exception>());
			// Any error that is not a NotConfiguredException is cast, so an unexpected type fails
			// here.
			Assert.Equal(expected, error is NotConfiguredException notConfigured ? notConfigured.Type.ToString()
				: ((Controller.ServerCommunicationException)error).HttpStatusCode.ToString());
			// A failed login stops the controller but leaves ShouldRestart set.
			Assert.True(controller.ShouldRestart);
			Assert.Equal(INACTIVE, Logic.AppStatus);
		}
	}

	[Fact]
	public void NoServerListening_IsReported_AndNextCycleRetries()
	{
		// FreePort releases the port at once, so nothing is listening there.
		var controller = NewController("http://127.0.0.1:" + CloudServer.FreePort() + "/");
		var recorder = new Recorder(controller);

		controller.Start();
		recorder.WaitFor(REFRESH);
		controller.RefreshNow();
		recorder.WaitFor(REFRESH, 2);

		// One failure per cycle, with status 0 and a WebException inside, as no HTTP response came
		// back.
		Assert.Equal(2, recorder.All<Controller.ServerCommunicationException>().Count(e => e.HttpStatusCode == 0 && e.InnerException is WebException));
		// Unlike a refused login, a network failure keeps the controller running for later cycles.
		Assert.False(controller.ShouldRestart);
	}

	[Fact]
	public void JobAndPrinterErrors_AreReportedOnceEach_AndTheCycleGoesOn()
	{
		using (var server = new CloudServer()) {
			string folders = Path.Combine(server.DataDir, "demo", "folders");
			// Each line holds a printer name, a tab and a server folder. Ghost's folder is not on
			// the server, Nowhere has no printer folder under PrintersDir, and Broken's job
			// collides with a folder of the same name.
			File.WriteAllText(Path.Combine(server.DataDir, "demo", "printers.txt"), "Office\toffice\nGhost\tghost\nNowhere\tlaser\nBroken\tbroken\n");
			File.WriteAllText(Path.Combine(folders, "office", "notes.doc"), "x");
			File.WriteAllText(Path.Combine(folders, "laser", "job.txt"), "x");
			Directory.CreateDirectory(Path.Combine(folders, "broken"));
			File.WriteAllText(Path.Combine(folders, "broken", "bad.txt"), "x");
			Directory.CreateDirectory(Path.Combine(PrintersDir, "Office"));
			// lp cannot copy a job onto a folder of the same name in the printer.
			Directory.CreateDirectory(Path.Combine(PrintersDir, "Broken", "bad.txt"));
			var controller = NewController(server.Url);
			var recorder = new Recorder(controller);

			controller.Start();
			recorder.WaitFor(REFRESH);

			var errors = recorder.All<System.Exception>();
			// One error per faulty job or printer, in printer-list order, while Office's
			// welcome.txt still prints.
			Assert.Equal(4, errors.Count);
			Assert.Equal(".doc", Assert.IsType<Controller.FileTypeNotSupportedException>(errors[0]).Extension);
			Assert.Equal("ghost", Assert.IsType<Controller.FolderNotFoundException>(errors[1]).Folder);
			Assert.Equal("Nowhere", Assert.IsType<Controller.PrinterNotFoundException>(errors[2]).PrinterName);
			var lpError = Assert.IsType<MacCorePrintingPrintException>(errors[3]);
			Assert.Equal("bad.txt", lpError.FileName);
			Assert.NotEmpty(lpError.Message);
			Assert.True(File.Exists(Path.Combine(PrintersDir, "Office", "welcome.txt")));
			Assert.True(File.Exists(Path.Combine(folders, "office", "notes.doc")));
			Assert.True(File.Exists(Path.Combine(folders, "broken", "bad.txt")));

			// With no printers listed, the next cycle reports DefaultPrinterNotFoundException.
			File.WriteAllText(Path.Combine(server.DataDir, "demo", "printers.txt"), "");
			controller.RefreshNow();
			recorder.WaitFor(REFRESH, 2);
			Assert.IsType<DefaultPrinterNotFoundException>(Assert.Single(recorder.All<System.Exception>().Skip(4)));

			File.WriteAllText(Path.Combine(server.DataDir, "demo", "printers.txt"), "Office\toffice\n");
			// Renaming makes Office's job printable again, so the next cycle must call the
			// printing command.
			File.Move(Path.Combine(folders, "office", "notes.doc"), Path.Combine(folders, "office", "notes.txt"));
			// PATH now holds only the sandbox root, where no printing command exists.
			// Sandbox.Dispose restores it.
			System.Environment.SetEnvironmentVariable("PATH", Root);
			controller.RefreshNow();
			recorder.WaitFor(REFRESH, 3);
			Assert.Equal("Office", Assert.IsType<PrinterCommunicationException>(Assert.Single(recorder.All<System.Exception>().Skip(5))).PrinterName);
		}
	}

	[Fact]
	public void Reset_RestartsRunningOrSelfStopped_NotStoppedByHand()
	{
		using (var server = new CloudServer()) {
			Directory.CreateDirectory(Path.Combine(PrintersDir, "Office"));
			var controller = NewController(server.Url);
			var recorder = new Recorder(controller);
			controller.Start();
			recorder.WaitFor(REFRESH);

			// Reset on a running controller restarts it, shown by a second AUTHENTICATE.
			controller.Reset();
			recorder.WaitFor(REFRESH, 2);
			Assert.Equal(2, recorder.Count(AUTHENTICATE));

			// Cleared before a manual Stop, so the following Reset must not restart.
			controller.ShouldRestart = false;
			controller.Stop();
			controller.Reset();
			Thread.Sleep(500);
			Assert.Equal(2, recorder.Count(AUTHENTICATE));
			Assert.Equal(INACTIVE, Logic.AppStatus);

			// An empty password makes the next start stop itself and set ShouldRestart.
			controller.MainConfiguration.Password = "";
			controller.Start();
			// INACTIVE is counted over the whole recording, including the earlier stops.
			recorder.WaitFor(INACTIVE, 4);
			Assert.IsType<NotConfiguredException>(Assert.Single(recorder.All<System.Exception>()));
			controller.MainConfiguration.Password = "demo123";
			// After that self-stop, Reset with the password restored restarts the controller to a
			// third REFRESH.
			controller.Reset();
			recorder.WaitFor(REFRESH, 3);
		}
	}
}
