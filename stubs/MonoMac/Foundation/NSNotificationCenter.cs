// Stands in for MonoMac.Foundation's notifications (NSNotification, NSNotificationCenter and the
// cross-process NSDistributedNotificationCenter, here files in a folder under the temp path) of MonoMac.dll.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using MonoMac.AppKit;
using MonoMac.ObjCRuntime;

namespace MonoMac.Foundation
{
	public class NSNotification : NSObject
	{
		internal NSNotification(string name) { Name = name; }

		public string Name { get; private set; }
	}

	public class NSNotificationCenter : NSObject
	{
		public virtual void AddObserver(NSObject observer, Selector aSelector, NSString aName, NSObject anObject) { }

		public virtual void PostNotificationName(string aName, NSObject anObject) { }
	}

	// A post writes a file "<UTC ticks>_<guid>" holding the name; observers poll the folder every 200 ms and
	// deliver, on their main loop, each file newer than their start whose name they observe.
	public class NSDistributedNotificationCenter : NSNotificationCenter
	{
		public static readonly NSDistributedNotificationCenter DefaultCenter = new NSDistributedNotificationCenter();

		static readonly string folder = Path.Combine(Path.GetTempPath(), "MonoMac.DistributedNotifications");
		readonly HashSet<string> seen = new HashSet<string>();
		readonly List<Action<string>> observers = new List<Action<string>>();
		readonly long start = DateTime.UtcNow.Ticks;
		Timer timer;

		public override void AddObserver(NSObject observer, Selector aSelector, NSString aName, NSObject anObject)
		{
			lock (observers) {
				observers.Add(name => {
					if (aName == null || aName.ToString() == name)
						NSApplication.Post(() => NSObject.Perform(observer, aSelector, new NSNotification(name)));
				});
				if (timer == null)
					timer = new Timer(_ => Poll(), null, 200, 200);
			}
		}

		public override void PostNotificationName(string aName, NSObject anObject)
		{
			Directory.CreateDirectory(folder);
			var file = Path.Combine(folder, DateTime.UtcNow.Ticks + "_" + Guid.NewGuid().ToString("N"));
			File.WriteAllText(file + ".tmp", aName);
			File.Move(file + ".tmp", file);
		}

		void Poll()
		{
			lock (observers) {
				if (!Directory.Exists(folder))
					return;
				foreach (var file in Directory.GetFiles(folder)) {
					long ticks;
					var name = Path.GetFileName(file);
					if (!long.TryParse(name.Split('_')[0], out ticks) || name.EndsWith(".tmp") || !seen.Add(name))
						continue;
					try {
						if (ticks > start) {
							var text = File.ReadAllText(file);
							foreach (var observer in observers)
								observer(text);
						} else if (ticks < DateTime.UtcNow.AddMinutes(-1).Ticks)
							File.Delete(file);
					} catch (IOException) {
					}
				}
			}
		}
	}
}
