using System;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace JalvaNia.Tests
{
	/// <summary>
	/// The jobs of the program as a whole: the built bundle run against the stand-in server and
	/// printers, driven through the host stand-in's commands and screen lines.
	/// </summary>
	[Collection("app")]
	public class AppTests
	{
		const string Status = "^status: menubar_icon_";
		const string Tip = "_18x18 \\| " + App.Product + " - ";

		[Fact]
		public void Start_PrintsJobs_AndTheMenuStopsStartsRefreshesAndExits()
		{
			using (var app = new App()) {
				app.Start("/Patch", app.Setup("UserName=demo", "Password=demo123"));
				app.WaitFor(Status + "active" + Tip + "Active$");
				app.WaitFor(Status + "processing" + Tip + "Processing a print job$", "^window: MessageWindow$",
					"^  TitleLabel: " + App.Product + "$", "^  TextLabel: 'welcome\\.txt' was sent to printer 'Office'\\.$");
				Assert.True(File.Exists(app.Dir("printers/Office/welcome.txt")));
				app.Send("menu");
				app.WaitFor("^menu: Settings \\| Stop \\| Refresh now \\| Check for update \\| Exit$");

				// The popup closes by itself; the job is gone from the server.
				app.WaitFor("^window closed: MessageWindow$");
				Assert.False(File.Exists(app.Data("folders/office/welcome.txt")));

				File.WriteAllText(app.Data("folders/laser/second.txt"), "two");
				app.Send("menu Refresh now");
				app.WaitFor("^  TextLabel: 'second\\.txt' was sent to printer 'Laser'\\.$");

				app.Send("menu Stop");
				app.WaitFor(Status + "stopped" + Tip + "Stopped$");
				app.Send("menu");
				app.WaitFor("^menu: Settings \\| Start \\| Refresh now");
				app.Send("menu Start");
				app.WaitFor(Status + "active" + Tip + "Active$");
				app.Send("menu Exit");
				Assert.True(app.Process.WaitForExit(15000));
				Assert.Equal(0, app.Process.ExitCode);
			}
		}

		[Theory]
		[InlineData("missing", "^alert: The file '.*missing\\.txt' was not found\\.")]
		[InlineData("", "^alert: The value for the command line argument '/Patch' is missing\\.")]
		[InlineData("empty", "^alert: The value of 'Password' is empty in '.*setup\\.txt'\\.")]
		public void StartErrors_EndInTheirAlert_WithoutMainLoop(string setup, string alert)
		{
			using (var app = new App()) {
				if (setup == "")
					app.Start("/Patch");
				else
					app.Start("/Patch", setup == "empty" ? app.Setup("UserName=demo", "Password=") : app.Dir("missing.txt"));
				var screen = app.WaitFor(alert + " \\(" + App.Product + "\\)$");
				Assert.True(app.Process.WaitForExit(15000));
				Assert.DoesNotContain(screen, l => l.StartsWith("status:"));
			}
		}

		// First start with a server name only: Settings asks for the credentials, saves them on close
		// (the user name trimmed), the controller logs in with them, and a click on the
		// not-configured popup opens Settings again.
		[Fact]
		public void Settings_FirstStart_SavesTheCredentials_AndTheNotConfiguredPopupOpensSettings()
		{
			using (var app = new App()) {
				File.Delete(app.Data("folders/office/welcome.txt"));
				app.Start("/Patch", app.Setup());
				app.WaitFor("^  TextLabel: The user name is not configured\\.$", "^window: Settings$", "^  >userNameTextField: ?$",
					"^  userPasswordTextField: ?$", "^  infoLabel: Sign in with your cloud printing account\\.$",
					"^  userNameLabel: User name:$", "^  userPasswordLabel: Password:$", "^  logoImageView: DalroToLogo$",
					"^  printerHeaderInfoLabel: Your print jobs are printed on:$", "^  printerFooterInfoLabel: .+$",
					"^  forgotPasswordButton: \\[Forgot password\\?\\]$", "^  copyrightLabel: Version 1\\.0\\.0",
					"^  printerNameLabel: No cloud printer is set up for this account\\.$");

				app.Send("type userNameTextField  demo ");
				app.Send("enter");
				app.WaitFor("^  >userPasswordTextField: ?$");
				app.Send("type userPasswordTextField demo123");
				app.Send("enter");
				app.WaitFor("^window closed: Settings$");
				var config = app.Dir("config/JalvaNia/Configuration.xml");
				for (int i = 0; i < 100 && !File.ReadAllText(config).Contains("Office"); i++)
					Thread.Sleep(100);

				app.Send("click");
				app.WaitFor("^window closed: MessageWindow$", "^window: Settings$", "^  userNameTextField: demo$",
					"^  userPasswordTextField: \\*{7}$", "^  printerNameLabel: Office$");
				File.WriteAllText(app.Data("folders/laser/job.txt"), "job");
				app.Send("menu Refresh now");
				app.WaitFor("^  TextLabel: 'job\\.txt' was sent to printer 'Laser'\\.$");
			}
		}

		// Closing Settings with values equal to the stored ones (the user name after trimming) saves
		// nothing and keeps the controller running; a blank password is saved and resets it, which
		// reports the password as not configured and opens Settings again. The forgotten-password
		// button fails quietly here (no browser).
		[Fact]
		public void Settings_UnchangedValuesAreNotSaved_ABlankCredentialResets()
		{
			using (var app = new App()) {
				app.StartSignedIn();
				var config = app.Dir("config/JalvaNia/Configuration.xml");
				for (int i = 0; i < 100 && !File.ReadAllText(config).Contains("Office"); i++)
					Thread.Sleep(100);
				var saved = File.GetLastWriteTimeUtc(config);

				app.Send("menu Settings");
				app.WaitFor("^window: Settings$", "^  userNameTextField: demo$", "^  printerNameLabel: Office$");
				app.Send("press forgotPasswordButton");
				app.Send("type userNameTextField  demo ");
				app.Send("enter");
				app.Send("menu");
				var screen = app.WaitFor("^window closed: Settings$", "^menu: ");
				Assert.Equal(2, screen.Count(l => !l.StartsWith(" ")));
				Assert.Equal(saved, File.GetLastWriteTimeUtc(config));
				Assert.Contains("Username changed: False", app.Log);
				Assert.DoesNotContain("Controller: Reset...", app.Log);
				Assert.Contains("Win32Exception", app.Log);

				app.Send("menu Settings");
				app.WaitFor("^window: Settings$");
				app.Send("type userPasswordTextField");
				app.Send("close");
				app.WaitFor("^window closed: Settings$", "^  TextLabel: The password is not configured\\.$", "^window: Settings$",
					"^  >userPasswordTextField: ?$");
				Assert.Contains("Controller: Reset...", app.Log);
				Assert.DoesNotContain("demo123", File.ReadAllText(config));
			}
		}

		// Without settings the server name is reported; `reopen` shows Settings, and so does a second
		// start, which exits at once.
		[Fact]
		public void Reopen_ShowsSettings()
		{
			using (var app = new App()) {
				app.Start();
				app.WaitFor("^  TextLabel: The server name is not configured\\.$", "^window: Settings$");
				app.Send("reopen");
				app.WaitFor("^window: Settings$");

				var second = app.Launch();
				Assert.True(second.WaitForExit(10000), "The second start did not end.");
				Assert.Equal(0, second.ExitCode);
				Assert.DoesNotContain("status:", second.StandardOutput.ReadToEnd());
				app.WaitFor("^window: Settings$");
			}
		}

		[Fact]
		public void CheckForUpdate_ShowsTheNewVersion_DownloadsIt_AndShowsWhyTheSetupCannotStart()
		{
			using (var app = new App()) {
				app.StartSignedIn();
				app.Send("menu Check for update");
				app.WaitFor("^window: Check for update$", "^  statusLabel: Checking for updates\\.\\.\\.$", "^  progressIndicator: busy$",
					"^  downloadAndInstallButton: \\[.*\\] \\(disabled\\)$");
				app.WaitFor("^  statusLabel: Version 9\\.9\\.9 is available\\.$", "^  downloadAndInstallButton: \\[.*\\]$");

				app.Send("press downloadAndInstallButton");
				app.WaitFor("^  downloadAndInstallButton: \\[.*\\] \\(disabled\\)$");
				app.WaitFor("^  statusLabel: Starting the setup of version 9\\.9\\.9", "^  progressIndicator: 100%$", "^  statusLabel: .+ \\(red\\)$");
				Assert.True(File.Exists(app.Dir("tmp/JalvaNia/JalvaNiaSetup.dmg")));

				// Closing disposes the window's controller; the next one checks again.
				app.Send("close");
				app.WaitFor("^window closed: Check for update$");
				app.Send("menu Check for update");
				app.WaitFor("^window: Check for update$", "^  statusLabel: Checking for updates\\.\\.\\.$");
				app.WaitFor("^  statusLabel: Version 9\\.9\\.9 is available\\.$");
			}
		}

		// An older listed version, no list, a malformed list.
		[Fact]
		public void CheckForUpdate_UpToDate_Unreachable_Malformed()
		{
			using (var app = new App()) {
				app.StartSignedIn();
				var list = app.Server.DataDir + "/downloads/cloudprinterconnector/downloads.txt";
				File.WriteAllText(list, "0.0.1\nJalvaNiaSetup.dmg\n");
				app.Send("menu Check for update");
				app.WaitFor("^  statusLabel: The program is up to date\\.$");
				app.Send("show");
				app.WaitFor("^window: Check for update$", "^  downloadAndInstallButton: \\[.*\\] \\(disabled\\)$");
				app.Send("close");

				File.Delete(list);
				app.Send("menu Check for update");
				app.WaitFor("^  statusLabel: Failed to connect to the update server\\. \\(red\\)$");
				app.Send("close");

				File.WriteAllText(list, "newest\n");
				app.Send("menu Check for update");
				app.WaitFor("^window: Check for update$");
				app.WaitFor("^  statusLabel: (?!Failed to connect).+ \\(red\\)$");
			}
		}

		// Each error the controller raises pops up with its text, the names filled in.
		[Fact]
		public void Errors_PopUpWithTheirTexts()
		{
			using (var app = new App()) {
				File.WriteAllText(app.Data("printers.txt"), "Ghost\tghost\n");
				File.WriteAllText(app.Dir("bin/lp"), "#!/bin/sh\necho 'lp: printer jammed' >&2\nexit 1\n");
				InstallTests.Run("chmod", "+x", app.Dir("bin/lp"));
				app.Start("/Patch", app.Setup("UserName=demo", "Password=demo123"));
				app.WaitFor("^  TextLabel: The folder 'ghost' was not found\\.$");

				Directory.CreateDirectory(app.Data("folders/ghost"));
				File.WriteAllText(app.Data("folders/ghost/job.doc"), "doc");
				app.Send("menu Refresh now");
				app.WaitFor("^  TextLabel: The file type '\\.?doc' is not supported\\.$");

				File.Delete(app.Data("folders/ghost/job.doc"));
				File.WriteAllText(app.Data("folders/ghost/job.txt"), "txt");
				app.Send("menu Refresh now");
				app.WaitFor("^  TextLabel: The printer 'Ghost' was not found on this computer\\.$");

				Directory.CreateDirectory(app.Dir("printers/Ghost"));
				app.Send("menu Refresh now");
				app.WaitFor("^  TextLabel: Failed to print 'job\\.txt': lp: printer jammed$");

				InstallTests.Run("ln", "-s", "vanished", app.Data("folders/ghost/gone.txt"));
				app.Send("menu Refresh now");
				app.WaitFor("^  TextLabel: The file 'gone\\.txt' was not found in folder 'ghost'\\.$");

				File.WriteAllText(app.Server.DataDir + "/accounts.txt", "demo:other\n");
				app.Send("menu Refresh now");
				app.WaitFor("^  TextLabel: Invalid user name or password\\.$", "^window: Settings$");
			}
		}

		// A repeated error and a server error only turn the icon to the warning one and show the
		// Message item, which shows the error once and clears the warning.
		[Fact]
		public void Messages_RepeatsAndServerErrorsOnlyWarn_UntilMenuMessageShowsThem()
		{
			using (var app = new App()) {
				File.WriteAllText(app.Data("printers.txt"), "Ghost\tghost\n");
				app.Start("/Patch", app.Setup("UserName=demo", "Password=demo123"));
				app.WaitFor("^  TextLabel: The folder 'ghost' was not found\\.$");

				app.Send("menu Refresh now");
				var screen = app.WaitFor(Status + "warning" + Tip + "Active \\(an error occurred\\)$");
				Assert.DoesNotContain(screen, l => l.StartsWith("window: "));
				app.Send("menu");
				app.WaitFor("^menu: Message \\| Settings \\| Stop");

				app.Send("menu Message");
				app.WaitFor("^window: MessageWindow$", "^  TextLabel: The folder 'ghost' was not found\\.$", Status + "active" + Tip + "Active$");
				app.Send("menu");
				app.WaitFor("^menu: Settings \\| Stop");

				app.StopServer();
				app.Send("menu Refresh now");
				screen = app.WaitFor(Status + "warning" + Tip + "Active \\(an error occurred\\)$");
				Assert.DoesNotContain(screen, l => l.StartsWith("window: "));
			}
		}
	}

	[Collection("Process")]
	public class MainWindowTests : Sandbox
	{
		// Nothing in the program creates it: the controller loads MainWindow.xib and titles the window.
		[Fact]
		public void MainWindowController_LoadsItsNib_AndTitlesTheWindowWithTheProductName()
		{
			var controller = new MainWindowController();
			Assert.IsType<MainWindow>(controller.Window);
			Assert.Equal(AppDelegate.ProductName, controller.Window.Title);
		}

		// The handle and coder constructors load no window; creating the controllers must not fail.
		[Fact]
		public void WindowControllers_BuiltWithoutTheirNib_AreCreatedWithoutAWindow()
		{
			Assert.Null(new MainWindowController(IntPtr.Zero).Window);
			Assert.Null(new SettingsWindowController(new MonoMac.Foundation.NSCoder()).Window);
			Assert.Null(new UpdateWindowController(IntPtr.Zero).Window);
		}
	}
}
