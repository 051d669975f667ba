using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;
using DalroTo.Common;

namespace Cortado.CloudPrinting
{
	/// <summary>
	/// A printer of the cloud account: the local printer of that name prints the jobs of Folder.
	/// </summary>
	public class CloudPrinter
	{
		public string Name { get; set; }

		public string Folder { get; set; }
	}

	/// <summary>
	/// The program's settings, kept as XML in ApplicationData/JalvaNia/Configuration.xml.
	/// The strings are never null.
	/// </summary>
	public class Configuration
	{
		#region Private Fields

		static BaseLogger logger = new BaseLogger("JalvaNia", "Configuration");
		static readonly object fileLock = new object();

		string serverName = "";
		string userName = "";
		string password = "";

		#endregion

		#region Properties

		public string ServerName
		{
			get { return serverName; }
			set { serverName = value ?? ""; }
		}

		public string UserName
		{
			get { return userName; }
			set { userName = value ?? ""; }
		}

		public string Password
		{
			get { return password; }
			set { password = value ?? ""; }
		}

		/// <summary>
		/// Replaced as a whole (never changed in place), so a reader on another thread always sees
		/// a complete list.
		/// </summary>
		public List<CloudPrinter> Printers { get; set; } = new List<CloudPrinter>();

		public static string FilePath
		{
			get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "JalvaNia", "Configuration.xml"); }
		}

		#endregion

		#region Public Methods

		public CloudPrinter GetFirstPrinter()
		{
			logger.Trace("GetFirstPrinter...");
			List<CloudPrinter> printers = Printers;
			if (printers == null || printers.Count == 0)
				throw new DefaultPrinterNotFoundException();
			return printers[0];
		}

		public void SaveToFile()
		{
			logger.Trace("SaveToFile...");
			logger.Info("Save settings to '{0}'.", FilePath);
			lock (fileLock) {
				Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
				using (var stream = File.Create(FilePath))
					new XmlSerializer(typeof(Configuration)).Serialize(stream, this);
			}
		}

		/// <summary>
		/// A missing file gives empty settings.
		/// </summary>
		public static Configuration LoadFromFile()
		{
			logger.Trace("LoadFromFile...");
			logger.Info("Load settings from '{0}'.", FilePath);
			lock (fileLock) {
				if (!File.Exists(FilePath))
					return new Configuration();
				using (var stream = File.OpenRead(FilePath))
					return (Configuration)new XmlSerializer(typeof(Configuration)).Deserialize(stream);
			}
		}

		#endregion
	}
}
