/*
 * Checks that settings persist in the settings file: a second UIController reads what SaveToFile
 * wrote, and Logic.ProcessArgs with /Install and /Patch merges a setup file into them.
 */
using System.IO;
using Cortado.CloudPrinting;
using Xunit;

[Collection("Process")]
public class SettingsTests : Sandbox
{
	[Fact]
	public void SaveToFile_IsReadByTheNextController()
	{
		var controller = NewController("http://host/", "anna", "secret");
		// Before SaveToFile a new controller still reads an empty user name, so setting values
		// alone writes nothing.
		Assert.Equal("", new UIController().MainConfiguration.UserName);
		controller.MainConfiguration.Printers.Add(new CloudPrinter { Name = "Office", Folder = "office" });

		controller.MainConfiguration.SaveToFile();

		var read = new UIController().MainConfiguration;
		Assert.Equal("http://host/ anna secret", read.ServerName + " " + read.UserName + " " + read.Password);
		Assert.Equal("office", read.GetFirstPrinter().Folder);
	}

	[Fact]
	public void Patch_WritesTheSetupFileIntoTheSettings()
	{
		Logic.Controller = NewController("", "", "old");
		string setup = Path.Combine(Root, "setup.txt");
		// The switch and keys are matched regardless of case and spaces around '='. CRLF endings
		// are accepted, the unknown key is ignored, and the absent Password keeps its old value.
		File.WriteAllText(setup, "ServerName=http://127.0.0.1:8631/\r\nusername = bob\r\nOther=1\r\n");

		Logic.ProcessArgs(new[] { "/Install", "/patch", setup });

		var read = new UIController().MainConfiguration;
		Assert.Equal("http://127.0.0.1:8631/ bob old", read.ServerName + " " + read.UserName + " " + read.Password);
	}

	[Fact]
	public void Patch_Errors_NameWhatIsMissing()
	{
		Logic.Controller = NewController("");
		string setup = Path.Combine(Root, "setup.txt");
		File.WriteAllText(setup, "ServerName=x\nPassword=\n");

		// Each call must throw the exception naming its cause, and none of them may write the
		// settings file.
		Assert.Equal("/Patch", Assert.Throws<ValueForCmdLineArgMissingException>(() => Logic.ProcessArgs(new[] { "/Patch" })).ArgName);
		Assert.Equal(setup + ".none", Assert.Throws<FileNotFoundException>(() => Logic.ProcessArgs(new[] { "/Patch", setup + ".none" })).FileName);
		var empty = Assert.Throws<ValueEmptyForPatchKeyException>(() => Logic.ProcessArgs(new[] { "/Patch", setup }));
		Assert.Equal("Password " + setup, empty.PatchKeyName + " " + empty.SetupFilePath);
		Assert.False(File.Exists(Configuration.FilePath));
	}
}
