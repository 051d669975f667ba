using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using System.Threading;

namespace DalroTo.Common
{
	/// <summary>
	/// Checks a plain text list (line 1 the newest version, line 2 the setup's address, absolute or
	/// relative to the list) and downloads and starts the setup. Built on WebClient's async calls,
	/// so every event arrives on the SynchronizationContext of the caller.
	/// </summary>
	public class AppUpdater : IDisposable
	{
		#region Nested Types

		public class DownloadingUpdateEventArgs : EventArgs
		{
			public DownloadingUpdateEventArgs(int percent)
			{
				Percent = percent;
			}

			public int Percent { get; private set; }
		}

		public class ErrorOccurredEventArgs : EventArgs
		{
			public ErrorOccurredEventArgs(Exception exception)
			{
				Exception = exception;
			}

			public Exception Exception { get; private set; }
		}

		#endregion

		#region Private Fields

		static BaseLogger logger = new BaseLogger("JalvaNia", "AppUpdater");

		readonly string listUrl;
		readonly string tempPath;
		readonly WebClient client = new WebClient();
		Uri setupUrl;
		string setupFile;
		bool downloading;

		#endregion

		#region Constructors

		/// <summary>
		/// The environment variable UPDATE_LIST_URL, when set, replaces downloadListUrl.
		/// </summary>
		public AppUpdater(string downloadListUrl, string tempPath)
		{
			logger.Trace("AppUpdater...");
			string overrideUrl = Environment.GetEnvironmentVariable("UPDATE_LIST_URL");
			listUrl = string.IsNullOrEmpty(overrideUrl) ? downloadListUrl : overrideUrl;
			this.tempPath = tempPath;
			logger.Info("Update list: '{0}'", listUrl);
			client.DownloadStringCompleted += client_DownloadStringCompleted;
			client.DownloadProgressChanged += client_DownloadProgressChanged;
			client.DownloadFileCompleted += client_DownloadFileCompleted;
		}

		#endregion

		#region Events and Properties

		public event EventHandler UpdateAvailable;
		public event EventHandler UpToDate;
		public event EventHandler<DownloadingUpdateEventArgs> DownloadingUpdate;
		public event EventHandler DownloadingUpdateCompleted;
		public event EventHandler<ErrorOccurredEventArgs> ErrorOccurred;

		/// <summary>
		/// The newest version named by the list; set by CheckForUpdateAsync.
		/// </summary>
		public string Version { get; private set; }

		#endregion

		#region Public Methods

		public void CheckForUpdateAsync()
		{
			logger.Trace("CheckForUpdateAsync...");
			client.DownloadStringAsync(new Uri(listUrl));
		}

		public void DownloadUpdateAsync()
		{
			logger.Trace("DownloadUpdateAsync...");
			if (setupUrl == null) {
				OnError(new InvalidOperationException("No update is known yet: check for an update first."));
				return;
			}
			Directory.CreateDirectory(tempPath);
			setupFile = Path.Combine(tempPath, Path.GetFileName(setupUrl.LocalPath));
			logger.Info("Download '{0}' to '{1}'.", setupUrl, setupFile);
			downloading = true;
			client.DownloadFileAsync(setupUrl, setupFile);
		}

		/// <summary>
		/// Opens the downloaded setup and ends the program; when it cannot be opened, ErrorOccurred
		/// is raised and the program goes on.
		/// </summary>
		public void RunSetupAndExit()
		{
			logger.Trace("RunSetupAndExit...");
			try {
				Process.Start(setupFile);
			} catch (Exception ex) {
				// Raised through the caller's context like every other event, after the caller's
				// own work is done.
				SynchronizationContext context = SynchronizationContext.Current;
				if (context != null)
					context.Post(state => OnError(ex), null);
				else
					OnError(ex);
				return;
			}
			Environment.Exit(0);
		}

		public void Dispose()
		{
			logger.Trace("Dispose...");
			client.CancelAsync();
			client.Dispose();
		}

		#endregion

		#region Private Methods

		void client_DownloadStringCompleted(object sender, DownloadStringCompletedEventArgs e)
		{
			logger.Trace("client_DownloadStringCompleted...");
			if (e.Cancelled)
				return;
			if (e.Error != null) {
				OnError(e.Error);
				return;
			}
			System.Version newest;
			try {
				string[] lines = e.Result.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
				if (lines.Length < 2)
					throw new FormatException("The update list has no setup address in line 2.");
				if (!System.Version.TryParse(lines[0].Trim(), out newest))
					throw new FormatException(string.Format("The update list has no valid version in line 1: '{0}'.", lines[0].Trim()));
				setupUrl = new Uri(new Uri(listUrl), lines[1].Trim());
				Version = lines[0].Trim();
			} catch (FormatException ex) {
				OnError(ex);
				return;
			}
			Assembly app = Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly();
			System.Version current = app.GetName().Version;
			logger.Info("Newest version: {0}, this version: {1}", newest, current);
			EventHandler handler = newest > current ? UpdateAvailable : UpToDate;
			if (handler != null)
				handler(this, EventArgs.Empty);
		}

		void client_DownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
		{
			logger.Trace("client_DownloadProgressChanged...");
			// The list's download reports progress too; only the setup's is shown.
			if (downloading && DownloadingUpdate != null)
				DownloadingUpdate(this, new DownloadingUpdateEventArgs(e.ProgressPercentage));
		}

		void client_DownloadFileCompleted(object sender, AsyncCompletedEventArgs e)
		{
			logger.Trace("client_DownloadFileCompleted...");
			downloading = false;
			if (e.Cancelled)
				return;
			if (e.Error != null)
				OnError(e.Error);
			else if (DownloadingUpdateCompleted != null)
				DownloadingUpdateCompleted(this, EventArgs.Empty);
		}

		void OnError(Exception exception)
		{
			logger.Trace("OnError...");
			logger.Error(exception);
			if (ErrorOccurred != null)
				ErrorOccurred(this, new ErrorOccurredEventArgs(exception));
		}

		#endregion
	}
}
