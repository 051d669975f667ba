using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

/// <summary>
/// Runs the stand-in cloud print server (CloudPrintServer.exe of the test output folder) on a free
/// loopback port, serving a fresh copy of stubs/CloudPrintServer/data; killed by Dispose.
/// </summary>
public class CloudServer : IDisposable
{
	readonly Process process;

	public CloudServer()
	{
		DataDir = Path.Combine(Path.GetTempPath(), "CloudServer-" + Guid.NewGuid().ToString("N"));
		Copy(Path.Combine(RepoRoot, "stubs", "CloudPrintServer", "data"), DataDir);
		int port = FreePort();
		Url = "http://127.0.0.1:" + port + "/";
		process = Process.Start(new ProcessStartInfo("mono", "\"" + Path.Combine(BinDir, "CloudPrintServer.exe") + "\" \"" + DataDir + "\" " + port) {
			UseShellExecute = false,
			RedirectStandardOutput = true
		});
		Task<string> line = process.StandardOutput.ReadLineAsync();
		if (!line.Wait(10000) || line.Result == null || !line.Result.StartsWith("Listening on")) {
			Dispose();
			throw new InvalidOperationException("The stand-in server did not start.");
		}
	}

	/// <summary>The server's data folder (a copy), read by the server on every request.</summary>
	public string DataDir { get; }

	/// <summary>http://127.0.0.1:PORT/</summary>
	public string Url { get; }

	/// <summary>The test output folder (tests/JalvaNia.Tests/bin/Debug).</summary>
	public static string BinDir => Path.GetDirectoryName(new Uri(typeof(CloudServer).Assembly.CodeBase).LocalPath);

	public static string RepoRoot => Path.GetFullPath(Path.Combine(BinDir, "..", "..", "..", ".."));

	public static int FreePort()
	{
		var listener = new TcpListener(IPAddress.Loopback, 0);
		listener.Start();
		int port = ((IPEndPoint)listener.LocalEndpoint).Port;
		listener.Stop();
		return port;
	}

	public void Dispose()
	{
		try { process.Kill(); process.WaitForExit(5000); } catch (InvalidOperationException) { }
		process.Dispose();
		Directory.Delete(DataDir, true);
	}

	static void Copy(string from, string to)
	{
		Directory.CreateDirectory(to);
		foreach (string file in Directory.GetFiles(from))
			File.Copy(file, Path.Combine(to, Path.GetFileName(file)));
		foreach (string dir in Directory.GetDirectories(from))
			Copy(dir, Path.Combine(to, Path.GetFileName(dir)));
	}
}
