/*
 * Holds process-wide state in static properties and does start-up work: logging the version and
 * environment, creating a temp folder, and handling /Patch. /Patch reads Key=Value lines from a
 * setup file into the controller's settings and saves them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using DalroTo.Common;

namespace Cortado.CloudPrinting
{
	/// <summary>
	/// Within a cycle the controller passes from AUTHENTICATE to DELETE_FILE in this order for each
	/// printer and job, then REFRESH while it waits and INACTIVE after Stop.
	/// </summary>
	public enum AppStatus
	{
		NONE,
		AUTHENTICATE,
		RETRIEVAL_DEFAULT_PRINTER_SETTINGS,
		QUERY,
		PRINTSERVICE,
		WAIT,
		DELETE_FILE,
		REFRESH,
		OTHER_SERVER_TASKS,
		INACTIVE
	}

	/// <summary>
	/// The program's shared state and start-up helpers.
	/// </summary>
	public static class Logic
	{
		#region Private Fields

		static BaseLogger logger = new BaseLogger("JalvaNia", "Logic");

		static readonly string[] patchKeys = { "ServerName", "UserName", "Password" };

		#endregion

		#region Properties

		/// <summary>
		/// Holds NONE, the enum's first member, until it is first set.
		/// </summary>
		public static AppStatus AppStatus { get; set; }

		/// <summary>
		/// Patch reads the settings through this property, so it must be set before ProcessArgs
		/// meets /Patch.
		/// </summary>
		public static UIController Controller { get; set; }

		public static string LastErrorString { get; set; }

		public static bool LastErrorShown { get; set; }

		#endregion

		#region Public Methods

		public static void LogProgramInfo()
		{
			logger.Trace("LogProgramInfo...");
			logger.Info("Version: {0}", GetVersion());
			logger.Info("OS: {0}", Environment.OSVersion);
			logger.Info("Runtime: {0}", Environment.Version);
			logger.Info("Command line: {0}", Environment.CommandLine);
		}

		public static string GetVersion()
		{
			logger.Trace("GetVersion...");
			// GetEntryAssembly gives null when the process was not started from a managed program;
			// the library's own version is used then.
			Assembly app = Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly();
			return app.GetName().Version.ToString();
		}

		/// <summary>
		/// The program's own folder under the system temp folder, created on demand.
		/// </summary>
		public static string GetTempPath()
		{
			logger.Trace("GetTempPath...");
			string path = Path.Combine(Path.GetTempPath(), "JalvaNia");
			// Creating a folder that already exists does nothing, so every call can safely repeat
			// it.
			Directory.CreateDirectory(path);
			return path;
		}

		/// <summary>
		/// "/Patch &lt;setup file&gt;" writes the file's ServerName, UserName and Password lines
		/// (Key=Value) into the settings and saves them. Other arguments are left alone.
		/// </summary>
		public static void ProcessArgs(string[] args)
		{
			logger.Trace("ProcessArgs...");
			for (int i = 0; i < args.Length; i++) {
				if (!string.Equals(args[i], "/Patch", StringComparison.OrdinalIgnoreCase))
					continue;
				if (i + 1 >= args.Length)
					throw new ValueForCmdLineArgMissingException("The command line argument '/Patch' needs a setup file after it.", "/Patch");
				// The pre-increment skips the file name, so a file called /Patch is not read as an
				// option. Several /Patch options apply in order, and the later one wins.
				Patch(args[++i]);
			}
		}

		#endregion

		#region Private Methods

		static void Patch(string setupFilePath)
		{
			logger.Trace("Patch...");
			logger.Info("Patch settings from '{0}'.", setupFilePath);
			// This is System.IO.FileNotFoundException, not the controller's nested type of the
			// same name.
			if (!File.Exists(setupFilePath))
				throw new FileNotFoundException(string.Format("The setup file '{0}' does not exist.", setupFilePath), setupFilePath);

			var values = new Dictionary<string, string>();
			foreach (string line in File.ReadAllLines(setupFilePath)) {
				int i = line.IndexOf('=');
				if (i < 0)
					continue;
				// Keys match case-insensitively and the spelling from patchKeys is stored, so
				// 'servername = x' fills ServerName.
				string key = Array.Find(patchKeys, k => string.Equals(k, line.Substring(0, i).Trim(), StringComparison.OrdinalIgnoreCase));
				if (key == null)
					continue;
				// The line is split at the first '=', so 'Password=a=b' gives the value 'a=b'.
				string value = line.Substring(i + 1).Trim();
				if (value.Length == 0)
					throw new ValueEmptyForPatchKeyException(string.Format("The key '{0}' in the setup file '{1}' has no value.", key, setupFilePath), key, setupFilePath);
				// A key given twice keeps its last value.
				values[key] = value;
			}

			Configuration configuration = Controller.MainConfiguration;
			string v;
			// Keys missing from the file leave their settings unchanged.
			if (values.TryGetValue("ServerName", out v))
				configuration.ServerName = v;
			if (values.TryGetValue("UserName", out v))
				configuration.UserName = v;
			if (values.TryGetValue("Password", out v))
				configuration.Password = v;
			configuration.SaveToFile();
		}

		#endregion
	}
}
