// Stands in for MonoMac.AppKit.NSApplication (the macOS app object and its main loop) of MonoMac.dll:
// a console main loop running posted work, one command per line of standard input and printing the screen.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using MonoMac.Foundation;

namespace MonoMac.AppKit
{
	public class NSApplication : NSObject
	{
		static readonly BlockingCollection<Action> queue = new BlockingCollection<Action>();
		static Thread mainThread;
		static int refreshPending;
		static NSImage icon;

		public static readonly NSApplication SharedApplication = new NSApplication();

		NSApplication() { }

		public NSApplicationDelegate Delegate { get; set; }

		public NSImage ApplicationIconImage {
			get { return icon ?? (icon = new NSImage("NSApplicationIcon")); }
		}

		public void ActivateIgnoringOtherApps(bool flag) { }

		// Makes this thread the main thread: work posted to its SynchronizationContext runs on the main loop.
		public static void Init()
		{
			mainThread = Thread.CurrentThread;
			Console.SetOut(TextWriter.Synchronized(new StreamWriter(Console.OpenStandardOutput()) { AutoFlush = true }));
			SynchronizationContext.SetSynchronizationContext(new MainLoopContext());
			AppDomain.CurrentDomain.ProcessExit += (s, e) => {
				Refresh();
				// Mono's Environment.Exit can hang after this event while it suspends a thread that
				// waits on an HTTP request; the process ends here, as the host's exit does.
				_exit(Environment.ExitCode);
			};
		}

		[DllImport("libc")]
		static extern void _exit(int status);

		// Loads the NSMainNibFile of Info.plist, calls FinishedLaunching and runs the main loop for good.
		public static void Main(string[] args)
		{
			var nib = NSBundle.MainBundle.InfoValue("NSMainNibFile");
			if (nib != null)
				Nib.Load(nib, SharedApplication);
			if (SharedApplication.Delegate != null)
				SharedApplication.Delegate.FinishedLaunching(new NSNotification("NSApplicationDidFinishLaunchingNotification"));
			new Thread(() => {
				string line;
				while ((line = Console.In.ReadLine()) != null) {
					var command = line.TrimStart().TrimEnd('\r');
					Post(() => SharedApplication.Command(command));
				}
			}) { IsBackground = true }.Start();
			foreach (var action in queue.GetConsumingEnumerable()) {
				try {
					action();
					if (refreshPending != 0)
						Refresh();
				} catch (Exception e) {
					Console.Error.WriteLine("error: " + e);
				}
			}
		}

		internal static void Post(Action action) { queue.Add(action); }

		// Runs at once on the main thread, else on the main loop and waits until it has run.
		internal static void Send(Action action)
		{
			if (Thread.CurrentThread == mainThread) {
				action();
				return;
			}
			using (var done = new ManualResetEventSlim()) {
				Post(() => {
					try {
						action();
					} finally {
						done.Set();
					}
				});
				done.Wait();
			}
		}

		// A control or the status item changed: its line is printed again once the current work item is done.
		internal static void Changed()
		{
			if (Interlocked.Exchange(ref refreshPending, 1) == 0)
				Post(Refresh);
		}

		// Prints the changed lines of the shown windows and of the status item.
		internal static void Refresh()
		{
			Interlocked.Exchange(ref refreshPending, 0);
			foreach (var window in NSWindow.Open.ToArray())
				window.PrintLines(false);
			if (NSStatusItem.Current != null)
				NSStatusItem.Current.PrintLine(false);
		}

		// Prints one screen line after the pending changed lines.
		internal static void Print(string line)
		{
			Refresh();
			Write(line);
		}

		internal static void Write(string line) { Console.Out.WriteLine(line); }

		void Command(string line)
		{
			var parts = line.Split(new[] { ' ' }, 2);
			var text = parts.Length > 1 ? parts[1] : "";
			var arg = text.Trim();
			var key = NSWindow.KeyWindow;
			var item = NSStatusItem.Current;
			switch (parts[0].Trim()) {
			case "":
				return;
			case "menu":
				if (item == null || item.Menu == null)
					break;
				var items = item.Menu.Items.Where(i => !i.Hidden && !i.IsSeparator).ToList();
				if (arg == "") {
					Print("menu: " + string.Join(" | ", items.Select(i => i.Title)));
					return;
				}
				var clicked = items.FirstOrDefault(i => string.Equals(i.Title, arg, StringComparison.OrdinalIgnoreCase));
				if (clicked == null)
					break;
				Perform(clicked.Target, clicked.Action, clicked);
				return;
			case "type":
				// The text is everything after "type <outlet> ", spaces kept.
				var field = key == null ? null : key.Find(arg.Split(' ')[0]) as NSTextField;
				if (field == null)
					break;
				key.MakeFirstResponder(field);
				text = text.TrimStart();
				field.StringValue = text.Contains(" ") ? text.Substring(text.IndexOf(' ') + 1) : "";
				return;
			case "enter":
				var responder = key == null ? null : key.FirstResponder as NSControl;
				if (responder == null)
					break;
				Perform(responder.Target, responder.Action, responder);
				return;
			case "press":
				var button = key == null ? null : key.Find(arg) as NSButton;
				if (button == null)
					break;
				if (button.Enabled)
					Perform(button.Target, button.Action, button);
				else
					Print("press: " + arg + " is disabled");
				return;
			case "click":
				if (key != null)
					key.MouseUp(new NSEvent());
				else if (!NSUserNotificationCenter.DefaultUserNotificationCenter.Activate())
					break;
				return;
			case "close":
				if (key == null)
					break;
				if (key.Delegate == null || key.Delegate.WindowShouldClose(key))
					key.Close();
				return;
			case "reopen":
				if (Delegate != null)
					Delegate.ApplicationShouldHandleReopen(this, key != null);
				return;
			case "show":
				Refresh();
				if (key != null)
					key.PrintLines(true);
				if (item != null)
					item.PrintLine(true);
				return;
			}
			Print("unknown: " + line);
		}

		class MainLoopContext : SynchronizationContext
		{
			public override void Post(SendOrPostCallback d, object state) { NSApplication.Post(() => d(state)); }

			public override void Send(SendOrPostCallback d, object state) { NSApplication.Send(() => d(state)); }

			public override SynchronizationContext CreateCopy() { return this; }
		}
	}

	public class NSApplicationDelegate : NSObject
	{
		public virtual void FinishedLaunching(NSObject notification) { }

		public virtual bool ApplicationShouldHandleReopen(NSApplication sender, bool hasVisibleWindows) { return true; }
	}
}
