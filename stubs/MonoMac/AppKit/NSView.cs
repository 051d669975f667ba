// Stands in for MonoMac.AppKit's views and controls (NSView, NSControl, NSTextField, NSButton, NSImageView,
// NSProgressIndicator) and drawing objects (NSImage, NSColor, NSFont, NSBezierPath, NSGradient) of MonoMac.dll.
// Drawing does nothing; a control of a shown window prints its line again when it changes.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using MonoMac.Foundation;
using MonoMac.ObjCRuntime;

namespace MonoMac.AppKit
{
	public enum NSBackgroundStyle { Raised = 2 }

	public enum NSLineBreakMode { ByWordWrapping = 0, TruncatingTail = 4 }

	public enum NSFontTraitMask { Bold = 2, Unbold = 4 }

	public class NSView : NSResponder
	{
		internal readonly List<NSView> Subviews = new List<NSView>();
		internal NSView Superview;
		internal NSWindow window;
		internal string Label;
		internal string PrintedLine;

		internal NSView() { }
		public NSView(RectangleF frameRect) { Frame = frameRect; }

		public RectangleF Frame { get; set; }

		public NSWindow Window { get { return window ?? (Superview == null ? null : Superview.Window); } }

		public void AddSubview(NSView aView)
		{
			// The view is not taken out of an earlier superview's list here, as AppKit does before
			// adding it to a new one.
			aView.Superview = this;
			Subviews.Add(aView);
		}

		public virtual void DrawRect(RectangleF dirtyRect) { }

		// The text of the control's screen line; null for views without one.
		internal virtual string ScreenText { get { return null; } }

		internal IEnumerable<NSView> Descendants()
		{
			return Subviews.SelectMany(v => new[] { v }.Concat(v.Descendants()));
		}

		// Sets a field and, when it changed, schedules the reprint of the line.
		internal void Set<T>(ref T field, T value)
		{
			if (!Equals(field, value)) {
				field = value;
				NSApplication.Changed();
			}
		}
	}

	public class NSCell : NSObject
	{
		public NSBackgroundStyle BackgroundStyle { get; set; }
		public NSLineBreakMode LineBreakMode { get; set; }
		public bool TruncatesLastVisibleLine { get; set; }
	}

	public class NSControl : NSView
	{
		readonly NSCell cell = new NSCell();
		string stringValue = "";
		bool enabled = true;

		internal NSControl() { }
		public NSControl(RectangleF frameRect) : base(frameRect) { }

		public NSCell Cell { get { return cell; } }
		public NSFont Font { get; set; }
		public NSObject Target { get; set; }
		public Selector Action { get; set; }

		public bool Enabled {
			get { return enabled; }
			set { Set(ref enabled, value); }
		}

		public string StringValue {
			get { return stringValue; }
			set { Set(ref stringValue, value ?? ""); }
		}

		internal virtual string Shown { get { return StringValue; } }

		internal override string ScreenText { get { return Shown + (Enabled ? "" : " (disabled)"); } }
	}

	public class NSTextField : NSControl
	{
		NSColor textColor;

		internal NSTextField() { }
		public NSTextField(RectangleF frameRect) : base(frameRect) { }

		public bool Bezeled { get; set; }
		public bool Editable { get; set; }
		public bool Selectable { get; set; }
		public bool DrawsBackground { get; set; }

		public NSColor TextColor {
			get { return textColor; }
			set { Set(ref textColor, value); }
		}

		internal override string Shown { get { return base.Shown + (textColor == NSColor.Red ? " (red)" : ""); } }
	}

	public class NSSecureTextField : NSTextField
	{
		internal NSSecureTextField() { }

		internal override string Shown { get { return new string('*', StringValue.Length); } }
	}

	public class NSButton : NSControl
	{
		string title = "";

		internal NSButton() { }

		public string Title {
			get { return title; }
			set { Set(ref title, value ?? ""); }
		}

		internal override string Shown { get { return "[" + Title + "]"; } }
	}

	public class NSImageView : NSControl
	{
		NSImage image;

		internal NSImageView() { }
		public NSImageView(RectangleF frameRect) : base(frameRect) { }

		public NSImage Image {
			get { return image; }
			set { Set(ref image, value); }
		}

		internal override string Shown { get { return image == null ? "" : image.Name; } }
	}

	// Printed as "busy" while indeterminate, else as the percentage of its range.
	public class NSProgressIndicator : NSView
	{
		bool indeterminate = true;
		double doubleValue, minValue, maxValue = 100;

		internal NSProgressIndicator() { }

		public bool Indeterminate {
			get { return indeterminate; }
			set { Set(ref indeterminate, value); }
		}

		public double DoubleValue {
			get { return doubleValue; }
			set { Set(ref doubleValue, value); }
		}

		public double MinValue {
			get { return minValue; }
			set { Set(ref minValue, value); }
		}

		public double MaxValue {
			get { return maxValue; }
			set { Set(ref maxValue, value); }
		}

		public void StartAnimation(NSObject sender) { }

		public void StopAnimation(NSObject sender) { }

		internal override string ScreenText {
			get {
				if (indeterminate)
					return "busy";
				var range = maxValue - minValue;
				return (range <= 0 ? 0 : (int)Math.Round(100 * (doubleValue - minValue) / range)) + "%";
			}
		}
	}

	public class NSImage : NSObject
	{
		internal NSImage(string name) { Name = name; }

		internal string Name { get; private set; }

		// The image <name>.png of the bundle's resources; null when there is none.
		public static NSImage ImageNamed(string name)
		{
			// Only a .png in the resources is looked for here; AppKit's imageNamed also finds
			// other image types and named system images.
			return File.Exists(Path.Combine(NSBundle.MainBundle.ResourcePath, name + ".png")) ? new NSImage(name) : null;
		}
	}

	public class NSColor : NSObject
	{
		public static readonly NSColor Clear = new NSColor("clear"), White = new NSColor("white"), Red = new NSColor("red"),
			ControlText = new NSColor("controlText"), DisabledControlText = new NSColor("disabledControlText");

		NSColor(string name) { Name = name; }

		internal string Name { get; private set; }

		public static NSColor FromCalibratedRgba(float red, float green, float blue, float alpha)
		{
			return new NSColor(string.Format("rgba({0},{1},{2},{3})", red, green, blue, alpha));
		}

		public void Set() { }
	}

	public class NSFont : NSObject
	{
		internal NSFont() { }
	}

	public class NSFontManager : NSObject
	{
		public static readonly NSFontManager SharedFontManager = new NSFontManager();

		/// <summary>
		/// A new font comes back for any family here; AppKit returns null when no installed font
		/// matches.
		/// </summary>
		public NSFont FontWithFamily(string family, NSFontTraitMask traits, int weight, float size) { return new NSFont(); }
	}

	public class NSBezierPath : NSObject
	{
		public static NSBezierPath FromRoundedRect(RectangleF rect, float xRadius, float yRadius) { return new NSBezierPath(); }

		public void Fill() { }
	}

	public class NSGradient : NSObject
	{
		public NSGradient(NSColor startingColor, NSColor endingColor) { }

		public void DrawInBezierPath(NSBezierPath path, float angle) { }
	}
}
