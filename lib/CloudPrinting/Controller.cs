/*
 * Start, Stop, RefreshNow and Reset share one running flag and one worker reference under the sync
 * lock, and they wake the worker through an auto-reset event. The worker passes each step through
 * Enter, which throws OperationCanceledException once running is false, so a stop takes effect
 * between steps rather than in the middle of one. Failures go to the abstract On... methods. Empty
 * settings or a 401 answer make the controller stop itself and set ShouldRestart, so that Reset
 * can bring it back.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using DalroTo.Common;

namespace Cortado.CloudPrinting
{
	/// <summary>
	/// Runs the print cycle on one background thread: log in, read the printers, fetch the jobs of
	/// each printer's folder, print them with lp on the local printer of that name, delete them on
	/// the server, then wait 30 s or until RefreshNow/Stop. UIController reports what happens.
	/// </summary>
	public abstract class Controller
	{
		#region Exceptions

		/// <summary>
		/// Every failed request in Send is wrapped in this exception. The inner exception must not
		/// be null, because the constructor reads its message.
		/// </summary>
		public class ServerCommunicationException : Exception
		{
			public ServerCommunicationException(HttpStatusCode httpStatusCode, WebException innerException)
				: base(string.Format("Communication with the server failed: {0}", innerException.Message), innerException)
			{
				HttpStatusCode = httpStatusCode;
			}

			/// <summary>
			/// 0 when no answer came.
			/// </summary>
			public HttpStatusCode HttpStatusCode { get; private set; }
		}

		public class DriverNotFoundException : Exception
		{
			public DriverNotFoundException(string driver)
				: base(string.Format("The printer driver '{0}' is not supported.", driver))
			{
				Driver = driver;
			}

			public string Driver { get; private set; }
		}

		public class PrinterNotFoundException : Exception
		{
			public PrinterNotFoundException(string printerName)
				: base(string.Format("There is no local printer named '{0}'.", printerName))
			{
				PrinterName = printerName;
			}

			public string PrinterName { get; private set; }
		}

		public class FileTypeNotSupportedException : Exception
		{
			public FileTypeNotSupportedException(string extension)
				: base(string.Format("Files of type '{0}' cannot be printed.", extension))
			{
				Extension = extension;
			}

			public string Extension { get; private set; }
		}

		/// <summary>
		/// Inside Controller this nested name hides System.IO.FileNotFoundException. It is thrown
		/// when a job that was listed answers 404 on download.
		/// </summary>
		public class FileNotFoundException : Exception
		{
			public FileNotFoundException(string file, string folderName)
				: base(string.Format("The file '{0}' is not in the folder '{1}'.", file, folderName))
			{
				File = file;
				FolderName = folderName;
			}

			public string File { get; private set; }

			public string FolderName { get; private set; }
		}

		/// <summary>
		/// This exception is reported, not thrown, when a folder listing answers 404, and the cycle
		/// goes on with the other printers.
		/// </summary>
		public class FolderNotFoundException : Exception
		{
			public FolderNotFoundException(string folder)
				: base(string.Format("The folder '{0}' does not exist on the server.", folder))
			{
				Folder = folder;
			}

			public string Folder { get; private set; }
		}

		#endregion

		#region Private Fields

		static BaseLogger logger = new BaseLogger("JalvaNia", "Controller");

		/// <summary>
		/// These are compared with the lower-cased extension, so 'Scan.PNG' is accepted. A name
		/// with no extension gives an empty string and is rejected.
		/// </summary>
		static readonly string[] printableExtensions = { ".pdf", ".ps", ".txt", ".jpg", ".png" };
		/// <summary>
		/// This is the longest wait between cycles, 30 s; RefreshNow or Stop end the wait early.
		/// </summary>
		const int RefreshMilliseconds = 30000;

		/// <summary>
		/// Guards running and worker, and makes Stop's status change and Enter's running check
		/// exclusive of each other.
		/// </summary>
		readonly object sync = new object();
		/// <summary>
		/// An auto-reset event keeps one Set until the next WaitOne, so a RefreshNow during a cycle
		/// ends the following wait at once.
		/// </summary>
		readonly AutoResetEvent wake = new AutoResetEvent(false);
		/// <summary>
		/// This field is non-null while a worker thread is alive; only Run clears it, under sync.
		/// </summary>
		Thread worker;
		bool running;

		#endregion

		#region Properties

		public Configuration MainConfiguration { get; set; }

		/// <summary>
		/// Set when the controller stops itself (settings missing or refused), so Reset starts it again.
		/// </summary>
		public bool ShouldRestart { get; set; }

		#endregion

		#region Public Methods

		/// <summary>
		/// Starts the worker; when one is still alive (even finishing its step after Stop) it just
		/// goes on, so there are never two.
		/// </summary>
		public void Start()
		{
			logger.Trace("Start...");
			lock (sync) {
				// Setting running before the check lets a worker that has not yet reached its exit
				// check keep going. Because Run clears worker under the same lock, Start sees
				// either a thread still in its loop or null, never both.
				running = true;
				if (worker == null) {
					// Clears a wake left over from an earlier worker, so the new worker's first
					// wait is not cut short.
					wake.Reset();
					worker = new Thread(Run) { IsBackground = true, Name = "Controller" };
					worker.Start();
				}
			}
		}

		/// <summary>
		/// Status INACTIVE at once; the worker ends after its current step.
		/// </summary>
		public void Stop()
		{
			logger.Trace("Stop...");
			lock (sync) {
				running = false;
				// This runs under sync, so any later Enter sees running false and throws, and no
				// later status from the worker replaces INACTIVE.
				SetStatus(AppStatus.INACTIVE);
			}
			// Ends a pending wait, so the worker reaches its running check without sitting out the
			// 30 s.
			wake.Set();
		}

		public void RefreshNow()
		{
			logger.Trace("RefreshNow...");
			wake.Set();
		}

		public void Reset()
		{
			logger.Trace("Reset...");
			bool wasRunning;
			lock (sync)
				wasRunning = running;
			Stop();
			// Stop's Set has already ended any wait, so a worker that is still alive simply begins
			// a new cycle. A controller that was not running starts only when ShouldRestart is
			// set.
			if (wasRunning || ShouldRestart)
				Start();
		}

		#endregion

		#region Reporting

		/// <summary>
		/// Sets Logic.AppStatus and reports the change.
		/// </summary>
		protected abstract void OnStatusChanged(AppStatus status);

		/// <summary>
		/// Called on the worker thread, including for failures that the cycle goes on after.
		/// </summary>
		protected abstract void OnException(Exception exception);

		protected abstract void OnPrinterQueue(int count, string printer);

		protected abstract void OnFileSentToPrinter(string document, string printer);

		#endregion

		#region Worker

		void SetStatus(AppStatus status)
		{
			logger.Trace("SetStatus...");
			logger.Info("App status: {0}", status);
			OnStatusChanged(status);
		}

		/// <summary>
		/// Sets the status of the next step, or ends the cycle when the controller was stopped.
		/// </summary>
		void Enter(AppStatus status)
		{
			logger.Trace("Enter...");
			lock (sync) {
				if (!running)
					throw new OperationCanceledException();
				SetStatus(status);
			}
		}

		void Report(Exception exception)
		{
			logger.Trace("Report...");
			logger.Error(exception);
			OnException(exception);
		}

		void StopItself()
		{
			logger.Trace("StopItself...");
			// A stop by hand in the meantime stays as it is.
			lock (sync) {
				if (!running)
					return;
			}
			// Lets Reset start the controller again, for example after the settings are corrected.
			ShouldRestart = true;
			Stop();
		}

		void Run()
		{
			logger.Trace("Run...");
			while (true) {
				lock (sync) {
					if (!running) {
						// This is cleared under sync, so a Start that races with this exit creates
						// a fresh thread.
						worker = null;
						return;
					}
				}
				try {
					RunCycle();
				} catch (OperationCanceledException) {
					// A cancelled cycle skips the wait and goes straight to the running check,
					// which ends the thread.
					continue;
				} catch (NotConfiguredException ex) {
					Report(ex);
					// Retrying cannot help while a setting is empty, so the controller stops
					// itself.
					StopItself();
					continue;
				} catch (ServerCommunicationException ex) when (ex.HttpStatusCode == HttpStatusCode.Unauthorized) {
					Report(ex);
					StopItself();
					continue;
				} catch (Exception ex) {
					// Reported once; the next cycle tries again.
					Report(ex);
				}
				try {
					// Enter throws here when Stop came during the cycle; the wait is skipped and
					// the next pass ends the thread.
					Enter(AppStatus.REFRESH);
					wake.WaitOne(RefreshMilliseconds);
				} catch (OperationCanceledException) {
				}
			}
		}

		void RunCycle()
		{
			logger.Trace("RunCycle...");
			Configuration configuration = MainConfiguration;
			// The settings are checked in this order, so when both ServerName and UserName are
			// empty, only ServerName is reported.
			if (configuration.ServerName.Length == 0)
				throw new NotConfiguredException(NotConfiguredType.ServerName);
			if (configuration.UserName.Length == 0)
				throw new NotConfiguredException(NotConfiguredType.UserName);
			if (configuration.Password.Length == 0)
				throw new NotConfiguredException(NotConfiguredType.UserPassword);

			Enter(AppStatus.AUTHENTICATE);
			// This request only checks the credentials, and its body is ignored.
			Request("GET", "account");

			Enter(AppStatus.RETRIEVAL_DEFAULT_PRINTER_SETTINGS);
			var printers = new List<CloudPrinter>();
			foreach (string line in ReadLines(Request("GET", "printers"))) {
				string[] parts = line.Split('\t');
				// The line 'Office\tjobs' gives Name 'Office' and Folder 'jobs'. A line 'Lab' with
				// no tab uses 'Lab' for both. Parts after a second tab are dropped.
				printers.Add(new CloudPrinter { Name = parts[0].Trim(), Folder = (parts.Length > 1 ? parts[1] : parts[0]).Trim() });
			}
			// The list is saved only when names, folders or their order differ, so an unchanged
			// list is not rewritten every cycle.
			if (Describe(printers) != Describe(configuration.Printers)) {
				configuration.Printers = printers;
				configuration.SaveToFile();
			}
			// This is thrown after the save and reaches Run's general catch, so the cycle is tried
			// again after the wait.
			if (printers.Count == 0)
				throw new DefaultPrinterNotFoundException();

			foreach (CloudPrinter printer in printers) {
				Enter(AppStatus.QUERY);
				string[] files;
				try {
					// The trailing slash asks for the folder's listing, and the folder name is
					// percent-escaped, so 'my jobs' becomes 'my%20jobs'.
					files = ReadLines(Request("GET", "folders/" + Uri.EscapeDataString(printer.Folder) + "/"));
				} catch (ServerCommunicationException ex) when (ex.HttpStatusCode == HttpStatusCode.NotFound) {
					Report(new FolderNotFoundException(printer.Folder));
					continue;
				}
				// This is called once per printer, even when the count is 0, before any of the
				// printer's jobs print.
				OnPrinterQueue(files.Length, printer.Name);
				foreach (string file in files) {
					Enter(AppStatus.PRINTSERVICE);
					try {
						PrintJob(printer, file);
					} catch (ServerCommunicationException) {
						throw;
					} catch (Exception ex) when (!(ex is OperationCanceledException)) {
						// The job stays on the server and is tried again in the next cycle.
						Report(ex);
					}
				}
			}
		}

		void PrintJob(CloudPrinter printer, string file)
		{
			logger.Trace("PrintJob...");
			logger.Info("Print '{0}' of folder '{1}' on '{2}'.", file, printer.Folder, printer.Name);
			string extension = Path.GetExtension(file);
			if (Array.IndexOf(printableExtensions, extension.ToLowerInvariant()) < 0)
				throw new FileTypeNotSupportedException(extension);
			// A non-zero exit from lpstat -p counts as a missing printer. This check runs before
			// the download, so a missing printer costs no transfer.
			if (RunTool(printer.Name, "lpstat", "-p " + Quote(printer.Name)).ExitCode != 0)
				throw new PrinterNotFoundException(printer.Name);

			// The same escaped path serves both the download and the final DELETE.
			string jobPath = "folders/" + Uri.EscapeDataString(printer.Folder) + "/" + Uri.EscapeDataString(file);
			// The local copy keeps the job's file name, so lp sees the extension that was checked
			// above.
			string localFile = Path.Combine(Logic.GetTempPath(), file);
			try {
				try {
					using (WebResponse response = Send("GET", jobPath))
					using (Stream input = response.GetResponseStream())
					using (Stream output = File.Create(localFile))
						input.CopyTo(output);
				} catch (ServerCommunicationException ex) when (ex.HttpStatusCode == HttpStatusCode.NotFound) {
					throw new FileNotFoundException(file, printer.Folder);
				}

				// If Stop comes after the download, the cycle is cancelled here; the finally still
				// removes the copy and the job stays on the server.
				Enter(AppStatus.WAIT);
				ToolResult lp = RunTool(printer.Name, "lp", "-d " + Quote(printer.Name) + " " + Quote(localFile));
				if (lp.ExitCode != 0)
					throw new MacCorePrintingPrintException(file, lp.Error.Length > 0 ? lp.Error : string.Format("lp ended with exit code {0}.", lp.ExitCode));
				OnFileSentToPrinter(localFile, printer.Name);
			} finally {
				// This runs after printing and after every failure. File.Delete does not throw
				// when the file was never created.
				File.Delete(localFile);
			}

			Enter(AppStatus.DELETE_FILE);
			// The job is deleted only after lp accepted it; any earlier failure leaves it on the
			// server for the next cycle.
			Request("DELETE", jobPath);
		}

		#endregion

		#region Server

		/// <summary>
		/// Sends one request with HTTP Basic auth to ServerName + path; failures become
		/// ServerCommunicationException with the answer's status (0 when none came).
		/// </summary>
		WebResponse Send(string method, string path)
		{
			logger.Trace("Send...");
			Configuration configuration = MainConfiguration;
			string server = configuration.ServerName.EndsWith("/") ? configuration.ServerName : configuration.ServerName + "/";
			logger.Info("{0} {1}{2}", method, server, path);
			var request = WebRequest.Create(server + path);
			request.Method = method;
			// The header is sent with every request, without waiting for a 401 challenge. User
			// 'ann' with password 'pw' sends Basic plus the Base64 of 'ann:pw' in UTF-8.
			request.Headers[HttpRequestHeader.Authorization] = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(configuration.UserName + ":" + configuration.Password));
			try {
				// The caller owns the returned response and must dispose it.
				return request.GetResponse();
			} catch (WebException ex) {
				// HttpWebRequest throws WebException for error status codes too. Response is null
				// when no answer came, for example when the name lookup fails.
				var response = ex.Response as HttpWebResponse;
				HttpStatusCode status = response == null ? 0 : response.StatusCode;
				// The response is closed here because the caller only receives the exception and
				// could not release the connection.
				if (response != null)
					response.Close();
				throw new ServerCommunicationException(status, ex);
			}
		}

		string Request(string method, string path)
		{
			logger.Trace("Request...");
			// Reads the whole body as text, for the account check and for the printer and folder
			// listings.
			using (WebResponse response = Send(method, path))
			using (var reader = new StreamReader(response.GetResponseStream()))
				return reader.ReadToEnd();
		}

		static string[] ReadLines(string text)
		{
			logger.Trace("ReadLines...");
			// Splitting on both characters turns 'a\r\nb' into 'a', '' and 'b'. Blank and
			// whitespace-only entries are dropped, and the rest are kept untrimmed.
			return Array.FindAll(text.Split('\r', '\n'), line => line.Trim().Length > 0);
		}

		static string Describe(List<CloudPrinter> printers)
		{
			logger.Trace("Describe...");
			var text = new StringBuilder();
			// A null list counts as empty, so it compares equal to an empty server list. Each
			// printer adds 'name\tfolder\n' in list order.
			foreach (CloudPrinter printer in printers ?? new List<CloudPrinter>())
				text.Append(printer.Name).Append('\t').Append(printer.Folder).Append('\n');
			return text.ToString();
		}

		#endregion

		#region Print System

		/// <summary>
		/// Holds the exit code and the trimmed standard error of one tool run.
		/// </summary>
		class ToolResult
		{
			public int ExitCode;
			public string Error;
		}

		/// <summary>
		/// Runs lp or lpstat from PATH and waits for it; when it cannot be started, throws
		/// PrinterCommunicationException.
		/// </summary>
		static ToolResult RunTool(string printerName, string tool, string arguments)
		{
			logger.Trace("RunTool...");
			logger.Info("Run: {0} {1}", tool, arguments);
			var info = new ProcessStartInfo(tool, arguments) {
				UseShellExecute = false,
				RedirectStandardOutput = true,
				RedirectStandardError = true
			};
			Process process;
			try {
				// A tool that cannot be started, for example one not found on PATH, becomes
				// PrinterCommunicationException; printerName is used only for its message.
				process = Process.Start(info);
			} catch (Exception ex) {
				throw new PrinterCommunicationException(printerName, ex);
			}
			using (process) {
				// Standard error is read asynchronously while standard output is read to its end,
				// so neither full pipe blocks the child. WaitForExit then makes ExitCode valid.
				var error = process.StandardError.ReadToEndAsync();
				logger.Info("Output: {0}", process.StandardOutput.ReadToEnd().Trim());
				process.WaitForExit();
				return new ToolResult { ExitCode = process.ExitCode, Error = error.Result.Trim() };
			}
		}

		static string Quote(string argument)
		{
			logger.Trace("Quote...");
			// Backslashes are escaped first, then quotes, so the name My "A" is passed as "My
			// \"A\"".
			return "\"" + argument.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
		}

		#endregion
	}
}
