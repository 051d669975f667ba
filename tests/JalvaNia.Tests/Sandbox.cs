using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Cortado.CloudPrinting;
using Xunit;

/// <summary>Tests that change process-wide state (environment, Logic) run one at a time.</summary>
[CollectionDefinition("Process", DisableParallelization = true)]
public class ProcessCollection { }

/// <summary>
/// Per test: HOME, XDG_CONFIG_HOME and PRINTERS_DIR in a fresh temp folder, stubs/printer first on
/// PATH, no SynchronizationContext (events arrive on the worker); all undone by Dispose.
/// </summary>
public abstract class Sandbox : IDisposable
{
	static readonly string[] variables = { "HOME", "XDG_CONFIG_HOME", "PRINTERS_DIR", "PATH", "UPDATE_LIST_URL" };
	readonly Dictionary<string, string> saved = variables.ToDictionary(v => v, Environment.GetEnvironmentVariable);
	readonly List<UIController> controllers = new List<UIController>();
	protected readonly string Root = Path.Combine(Path.GetTempPath(), "Sandbox-" + Guid.NewGuid().ToString("N"));
	protected readonly string PrintersDir;

	protected Sandbox()
	{
		PrintersDir = Path.Combine(Root, "printers");
		Directory.CreateDirectory(PrintersDir);
		Environment.SetEnvironmentVariable("HOME", Path.Combine(Root, "home"));
		Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Root, "config"));
		Environment.SetEnvironmentVariable("PRINTERS_DIR", PrintersDir);
		Environment.SetEnvironmentVariable("PATH", Path.Combine(CloudServer.RepoRoot, "stubs", "printer") + ":" + saved["PATH"]);
		SynchronizationContext.SetSynchronizationContext(null);
	}

	protected UIController NewController(string server, string user = "demo", string password = "demo123")
	{
		SynchronizationContext.SetSynchronizationContext(null);
		var controller = new UIController();
		controller.MainConfiguration.ServerName = server;
		controller.MainConfiguration.UserName = user;
		controller.MainConfiguration.Password = password;
		controllers.Add(controller);
		return controller;
	}

	public void Dispose()
	{
		controllers.ForEach(c => c.Stop());
		foreach (var v in saved)
			Environment.SetEnvironmentVariable(v.Key, v.Value);
		Directory.Delete(Root, true);
	}
}

/// <summary>
/// Records a controller's events in order: the AppStatus for each status change, the event args
/// for other progress, the exception for each ExceptionOccured.
/// </summary>
public class Recorder
{
	readonly List<object> events = new List<object>();

	public Recorder(UIController controller)
	{
		controller.ProgressChanged += (s, e) => Add(e is UIController.AppStatusChangedEventArgs ? Logic.AppStatus : (object)e);
		controller.ExceptionOccured += (s, e) => Add(e.Value);
	}

	public List<object> Events { get { lock (events) return events.ToList(); } }

	public List<T> All<T>() => Events.OfType<T>().ToList();

	public int Count(AppStatus status) => Events.Count(e => e.Equals(status));

	/// <summary>Waits (at most 10 s) until status has been entered count times in all.</summary>
	public void WaitFor(AppStatus status, int count = 1)
	{
		for (int i = 0; i < 500 && Count(status) < count; i++)
			Thread.Sleep(20);
		Assert.True(Count(status) >= count, "Timed out waiting for " + status + " in: " + string.Join(", ", Events));
	}

	void Add(object e)
	{
		lock (events)
			events.Add(e);
	}
}
