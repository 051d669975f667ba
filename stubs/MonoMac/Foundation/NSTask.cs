// Stands in for MonoMac.Foundation.NSTask, NSPipe, NSFileHandle and NSData (the macOS host's process and pipe API).
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace MonoMac.Foundation
{
	public class NSTask : NSObject
	{
		Process process;

		public string LaunchPath { get; set; }

		public string[] Arguments { get; set; }

		public NSObject StandardError { get; set; }

		public void Launch()
		{
			if (!File.Exists(LaunchPath))
				throw new InvalidOperationException(string.Format("Launch path '{0}' not accessible.", LaunchPath));
			// Only an NSPipe is redirected; any other StandardError leaves the child on this
			// process's stderr, unlike the host, which writes to the given handle.
			var pipe = StandardError as NSPipe;
			var args = (Arguments ?? new string[0]).Select(a => "\"" + a.Replace("\"", "\\\"") + "\"");
			process = Process.Start(new ProcessStartInfo(LaunchPath, string.Join(" ", args)) {
				UseShellExecute = false,
				RedirectStandardError = pipe != null,
			});
			if (pipe != null) {
				var stream = process.StandardError.BaseStream;
				// Read while the task runs so a full pipe never blocks it.
				pipe.ReadHandle.content = Task.Run(() => {
					var buffer = new MemoryStream();
					stream.CopyTo(buffer);
					return buffer.ToArray();
				});
			}
		}

		public void WaitUntilExit() { process.WaitForExit(); }

		protected override void Dispose(bool disposing)
		{
			if (disposing && process != null)
				process.Dispose();
		}
	}

	public class NSPipe : NSObject
	{
		public NSPipe() { ReadHandle = new NSFileHandle(); }

		public NSFileHandle ReadHandle { get; private set; }
	}

	public class NSFileHandle : NSObject
	{
		internal Task<byte[]> content;

		public NSData ReadDataToEndOfFile() { return new NSData(content == null ? new byte[0] : content.Result); }
	}

	public class NSData : NSObject
	{
		internal readonly byte[] Bytes;

		internal NSData(byte[] bytes) { Bytes = bytes; }
	}
}
