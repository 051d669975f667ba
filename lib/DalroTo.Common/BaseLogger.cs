using System;
using System.IO;

namespace DalroTo.Common
{
	/// <summary>
	/// Appends "time level application.className: text" lines to ~/Library/Logs/&lt;application&gt;.log.
	/// One lock for all loggers of the process, so lines of several threads never mix.
	/// </summary>
	public class BaseLogger
	{
		#region Private Fields

		static readonly object fileLock = new object();

		readonly string application;
		readonly string className;

		#endregion

		#region Constructors

		public BaseLogger(string application, string className)
		{
			this.application = application;
			this.className = className;
		}

		#endregion

		#region Public Methods

		public void Trace(string message)
		{
			Write("TRACE", message);
		}

		/// <summary>
		/// The text is formatted only when args are given, so a message holding braces can be
		/// logged as it is.
		/// </summary>
		public void Info(string format, params object[] args)
		{
			Write("INFO", args == null || args.Length == 0 ? format : string.Format(format, args));
		}

		public void Error(string message)
		{
			Write("ERROR", message);
		}

		public void Error(Exception exception)
		{
			Write("ERROR", exception == null ? "" : exception.ToString());
		}

		#endregion

		#region Private Methods

		void Write(string level, string text)
		{
			string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "Library", "Logs");
			string line = string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} {1} {2}.{3}: {4}{5}", DateTime.Now, level, application, className, text, Environment.NewLine);
			lock (fileLock) {
				try {
					Directory.CreateDirectory(folder);
					File.AppendAllText(Path.Combine(folder, application + ".log"), line);
				} catch (IOException) {
					// Another process holds the file for a moment: the line is dropped rather
					// than failing the caller.
				}
			}
		}

		#endregion
	}
}
