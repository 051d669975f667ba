// Stands in for MonoMac.AppKit's windows (NSResponder, NSWindow, NSWindowDelegate, NSWindowController, NSScreen)
// of MonoMac.dll: a shown window prints its title and one line per control.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using MonoMac.Foundation;

namespace MonoMac.AppKit
{
	public enum NSWindowStyle { Borderless = 0 }

	public enum NSBackingStore { Buffered = 2 }

	public enum NSWindowLevel { Floating = 3 }

	public class NSEvent : NSObject
	{
		internal NSEvent() { }
	}

	public class NSResponder : NSObject
	{
		public NSResponder() { }
		public NSResponder(IntPtr handle) : base(handle) { }
		public NSResponder(NSCoder coder) : base(coder) { }

		public virtual void MouseUp(NSEvent theEvent) { }
	}

	public class NSScreen : NSObject
	{
		public static readonly NSScreen MainScreen = new NSScreen();

		/// <summary>
		/// A fixed 1440 by 900 frame here; AppKit reports the actual main screen's size.
		/// </summary>
		public RectangleF Frame { get { return new RectangleF(0, 0, 1440, 900); } }
	}

	public class NSWindowDelegate : NSObject
	{
		public virtual bool WindowShouldClose(NSObject sender) { return true; }

		public virtual void WillClose(NSNotification notification) { }
	}

	public class NSWindow : NSResponder
	{
		// The shown windows, the key window last.
		internal static readonly List<NSWindow> Open = new List<NSWindow>();
		NSView contentView;

		public NSWindow() { }
		public NSWindow(IntPtr handle) : base(handle) { }
		public NSWindow(NSCoder coder) : base(coder) { }

		public NSWindow(RectangleF contentRect, NSWindowStyle aStyle, NSBackingStore bufferingType, bool deferCreation)
		{
			SetFrame(contentRect, false, false);
		}

		internal static NSWindow KeyWindow { get { return Open.LastOrDefault(); } }

		// The nib's File's Owner, whose outlets name the controls.
		internal NSObject Owner { get; set; }

		public string Title { get; set; }
		public RectangleF Frame { get; private set; }
		public NSWindowDelegate Delegate { get; set; }
		public bool ReleasedWhenClosed { get; set; }
		public bool IsOpaque { get; set; }
		public NSColor BackgroundColor { get; set; }
		public bool HasShadow { get; set; }
		public NSWindowLevel Level { get; set; }
		public bool AcceptsMouseMovedEvents { get; set; }
		public float AlphaValue { get; set; }
		public NSResponder FirstResponder { get; private set; }

		public NSView ContentView {
			get { if (contentView == null) ContentView = new NSView(); return contentView; }
			set { contentView = value; value.window = this; }
		}

		// The pointer is never over a window here.
		public PointF MouseLocationOutsideOfEventStream { get { return new PointF(-10000, -10000); } }

		/// <summary>
		/// Display and animate are ignored here; AppKit animates the resize when animate is true.
		/// </summary>
		public void SetFrame(RectangleF frameRect, bool display, bool animate)
		{
			Frame = frameRect;
			ContentView.Frame = new RectangleF(0, 0, frameRect.Width, frameRect.Height);
		}

		public bool MakeFirstResponder(NSResponder aResponder)
		{
			FirstResponder = aResponder;
			NSApplication.Changed();
			// Always true here; AppKit returns false when the current responder will not resign or
			// the new one will not accept.
			return true;
		}

		public void MakeKeyAndOrderFront(NSObject sender)
		{
			NSApplication.Refresh();
			Open.Remove(this);
			Open.Add(this);
			PrintLines(true);
		}

		public void Close()
		{
			NSApplication.Refresh();
			if (!Open.Remove(this))
				return;
			NSApplication.Write("window closed: " + Name);
			// AppKit sends the will-close notification before the window leaves the screen; here
			// it follows the removal and the closed line.
			if (Delegate != null)
				Delegate.WillClose(new NSNotification("NSWindowWillCloseNotification"));
		}

		public void InvalidateShadow() { }

		string Name { get { return string.IsNullOrEmpty(Title) ? GetType().Name : Title; } }

		IEnumerable<NSView> Controls {
			get { return ContentView.Descendants().Where(v => v.ScreenText != null); }
		}

		// The title line (all) and each control line that differs from the one printed last.
		internal void PrintLines(bool all)
		{
			if (all)
				NSApplication.Write("window: " + Name);
			foreach (var view in Controls) {
				var line = "  " + (view == FirstResponder ? ">" : "") + ControlName(view) + ": " + view.ScreenText;
				if (all || line != view.PrintedLine)
					NSApplication.Write(line);
				view.PrintedLine = line;
			}
		}

		internal NSView Find(string name) { return Controls.FirstOrDefault(v => ControlName(v) == name); }

		// The owner's or window's property pointing to the control, else its userLabel, else its class.
		string ControlName(NSView view)
		{
			foreach (var target in new object[] { Owner, this }.Where(t => t != null))
				for (var t = target.GetType(); t != null; t = t.BaseType)
					foreach (var p in t.GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
						if (typeof(NSView).IsAssignableFrom(p.PropertyType) && p.Name != "ContentView" && p.GetIndexParameters().Length == 0 && p.GetValue(target, null) == view)
							return p.Name;
			return view.Label ?? view.GetType().Name;
		}
	}

	public class NSWindowController : NSResponder
	{
		readonly string nibName;
		bool loaded;
#pragma warning disable 649 // set by the nib's `window` outlet
		NSWindow window;
#pragma warning restore 649

		public NSWindowController(IntPtr handle) : base(handle) { }
		public NSWindowController(NSCoder coder) : base(coder) { }
		public NSWindowController(string windowNibName) { nibName = windowNibName; }

		// Loads the nib on first use, then calls WindowDidLoad.
		public NSWindow Window {
			get {
				if (!loaded && nibName != null) {
					loaded = true;
					Nib.Load(nibName, this);
					WindowDidLoad();
				}
				return window;
			}
		}

		public virtual void WindowDidLoad() { }

		public void Close()
		{
			if (window != null)
				window.Close();
		}
	}
}
