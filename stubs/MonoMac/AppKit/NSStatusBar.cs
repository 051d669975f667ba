// Stands in for MonoMac.AppKit's menu bar item and notices (NSStatusBar, NSStatusItem, NSMenu, NSMenuItem, NSAlert,
// NSUserNotification, NSUserNotificationCenter) and NSViewAnimation of MonoMac.dll, printed on the console.
using System;
using System.Collections.Generic;
using System.Threading;
using MonoMac.Foundation;
using MonoMac.ObjCRuntime;

namespace MonoMac.AppKit
{
	public enum NSAlertStyle { Informational = 1, Critical = 2 }

	public enum NSAnimationBlockingMode { Nonblocking = 1 }

	public class NSStatusBar : NSObject
	{
		public static readonly NSStatusBar SystemStatusBar = new NSStatusBar();

		/// <summary>
		/// The length is ignored here and each call replaces the one current item; AppKit gives
		/// every status item its own slot with that width.
		/// </summary>
		public NSStatusItem CreateStatusItem(float length) { return NSStatusItem.Current = new NSStatusItem(); }
	}

	// Prints "status: <image> | <tooltip>" once both are set and again when either changes.
	public class NSStatusItem : NSObject
	{
		internal static NSStatusItem Current;
		NSImage image;
		string toolTip, printedLine;

		internal NSStatusItem() { }

		public NSMenu Menu { get; set; }
		public NSImage AlternateImage { get; set; }
		public bool HighlightMode { get; set; }

		public NSImage Image {
			get { return image; }
			set { image = value; NSApplication.Changed(); }
		}

		public string ToolTip {
			get { return toolTip; }
			set { toolTip = value; NSApplication.Changed(); }
		}

		internal void PrintLine(bool always)
		{
			if (image == null || toolTip == null)
				return;
			var line = "status: " + image.Name + " | " + toolTip;
			if (always || line != printedLine)
				NSApplication.Write(line);
			printedLine = line;
		}
	}

	public class NSMenu : NSObject
	{
		internal readonly List<NSMenuItem> Items = new List<NSMenuItem>();

		public void AddItem(NSMenuItem newItem) { Items.Add(newItem); }
	}

	public class NSMenuItem : NSObject
	{
		internal bool IsSeparator;

		public NSMenuItem(string title) { Title = title; }

		public static NSMenuItem SeparatorItem { get { return new NSMenuItem("") { IsSeparator = true }; } }

		public string Title { get; set; }
		public NSObject Target { get; set; }
		public Selector Action { get; set; }
		public bool Hidden { get; set; }
	}

	// Prints "alert: <message> (<informative text>)" and returns at once.
	public class NSAlert : NSObject
	{
		public string MessageText { get; set; }
		public string InformativeText { get; set; }
		public NSAlertStyle AlertStyle { get; set; }

		public int RunModal()
		{
			NSApplication.Print("alert: " + MessageText + " (" + InformativeText + ")");
			// AppKit blocks here until the user clicks a button; this stub always returns 1000,
			// the first-button return, at once.
			return 1000;
		}
	}

	public class NSUserNotification : NSObject
	{
		public const string NSUserNotificationDefaultSoundName = "DefaultSoundName";

		public string Title { get; set; }
		public string InformativeText { get; set; }
		public DateTime DeliveryDate { get; set; }
		public string SoundName { get; set; }
	}

	public class UNCDidActivateNotificationEventArgs : EventArgs
	{
		internal UNCDidActivateNotificationEventArgs() { }
	}

	public delegate bool UNCShouldPresentNotification(NSUserNotificationCenter center, NSUserNotification notification);

	// Prints "notification: <title>: <text>"; the `click` command with no window open activates the last one.
	public class NSUserNotificationCenter : NSObject
	{
		public static readonly NSUserNotificationCenter DefaultUserNotificationCenter = new NSUserNotificationCenter();
		bool delivered;

		public event EventHandler<UNCDidActivateNotificationEventArgs> DidActivateNotification;

		public UNCShouldPresentNotification ShouldPresentNotification { get; set; }

		public void DeliverNotification(NSUserNotification notification)
		{
			// A false answer drops the notification here; in AppKit it is still delivered to
			// Notification Center and only not shown as a banner.
			if (ShouldPresentNotification != null && !ShouldPresentNotification(this, notification))
				return;
			delivered = true;
			NSApplication.Print("notification: " + notification.Title + ": " + notification.InformativeText);
		}

		public void RemoveAllDeliveredNotifications() { delivered = false; }

		internal bool Activate()
		{
			if (!delivered)
				return false;
			delivered = false;
			if (DidActivateNotification != null)
				DidActivateNotification(this, new UNCDidActivateNotificationEventArgs());
			return true;
		}
	}

	// Sets each target window to its end frame (and alpha 0 when fading out) after Duration seconds, then
	// raises AnimationDidEnd on the main loop.
	public class NSViewAnimation : NSObject
	{
		public static readonly NSString TargetKey = new NSString("NSViewAnimationTargetKey"),
			EffectKey = new NSString("NSViewAnimationEffectKey"),
			StartFrameKey = new NSString("NSViewAnimationStartFrameKey"),
			EndFrameKey = new NSString("NSViewAnimationEndFrameKey"),
			FadeOutEffect = new NSString("NSViewAnimationFadeOutEffect");

		Timer timer;
		int run;
		volatile bool animating;

		public event EventHandler AnimationDidEnd;

		public NSDictionary[] ViewAnimations { get; set; }
		public double Duration { get; set; }
		public float CurrentProgress { get; set; }
		public NSAnimationBlockingMode AnimationBlockingMode { get; set; }

		public bool IsAnimating() { return animating; }

		public void StartAnimation()
		{
			StopAnimation();
			int current = run;
			animating = true;
			timer = new Timer(_ => NSApplication.Post(() => End(current)), null, (int)(Duration * 1000), Timeout.Infinite);
		}

		public void StopAnimation()
		{
			animating = false;
			run++;
			if (timer != null)
				timer.Dispose();
		}

		void End(int current)
		{
			if (current != run || !animating)
				return;
			foreach (var animation in ViewAnimations ?? new NSDictionary[0]) {
				var window = animation[TargetKey] as NSWindow;
				var endFrame = animation[EndFrameKey] as NSValue;
				if (window == null)
					continue;
				if (endFrame != null)
					window.SetFrame(endFrame.RectangleFValue, true, false);
				if (animation[EffectKey] == FadeOutEffect)
					window.AlphaValue = 0;
			}
			CurrentProgress = 1;
			animating = false;
			if (AnimationDidEnd != null)
				AnimationDidEnd(this, EventArgs.Empty);
		}
	}
}
