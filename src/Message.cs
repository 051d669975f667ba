/*
 * Shows a short notice with a title, text and optional click handler, either through the system
 * user notification center when the OS major version is 12 or more, or through a borderless
 * floating window of its own. The static Show overloads keep one shared Message, and that Message
 * keeps one MessageWindow, which is reset and refilled on later calls instead of being rebuilt. On
 * the fallback path the window starts just above the top of the screen and slides down. When that
 * slide ends, a 250 ms timer counts ticks with the mouse outside the window and, after enough of
 * them, starts a fade-out to the right. The end of that fade closes the window, while a click
 * closes it at once and runs the handler.
 */
using System;
using DalroTo.Common;
using MonoMac.AppKit;
using MonoMac.Foundation;
using MonoMac.CoreGraphics;
using System.Drawing;
using MonoMac.ObjCRuntime;
using System.Threading;

namespace JalvaNia
{
	public class Message
	{
		private static BaseLogger logger = new BaseLogger("JalvaNia", "Message");

		/// <summary>
		/// Created on the first fallback display and kept afterwards; later displays reset and
		/// refill this same window.
		/// </summary>
		private MessageWindow window = null;

		/// <summary>
		/// Empty strings are rejected as well as null, both with ArgumentNullException. Image
		/// starts as the application icon, and Clicked may be null, in which case a click only
		/// dismisses the notice.
		/// </summary>
		public Message(string title, string text, EventHandler clicked)
		{
			logger.Trace("Message...");

			if (string.IsNullOrEmpty(title)) {
				throw new ArgumentNullException("title");
			}
			if (string.IsNullOrEmpty(text)) {
				throw new ArgumentNullException("text");
			}
			Image = NSApplication.SharedApplication.ApplicationIconImage;
			Title = title;
			Text = text;
			Clicked = clicked;
		}

		/// <summary>
		/// Read only by the fallback window; the user notification path sets no image.
		/// </summary>
		public NSImage Image { get; set; }

		public string Title { get; set; }

		public string Text { get; set; }

		public EventHandler Clicked { get; set; }

		public void Show()
		{
			logger.Trace("Show...");

			if (CanUseUserNotificationCenter()) {
				showUserNotification();
			} else {
				showFallBackWindow();
			}
		}

		private void showFallBackWindow()
		{
			logger.Trace("showFallBackWindow...");

			// The first call builds the window. Later calls go through Reset, which clears the
			// closed flag and the mouse counter and moves the window back above the screen so the
			// show animation can slide it in again.
			if (window == null) {
				logger.Info("Create window.");
				window = new MessageWindow();
			} else {
				window.Reset();
			}

			window.Clicked = Clicked;
			// A null Image leaves whatever image the reused window showed last.
			if (Image != null) {
				logger.Info("Set image view image.");
				window.ImageView.Image = Image;
			}
			logger.Info("Set title label text.");
			window.TitleLabel.StringValue = Title;

			logger.Info("Set text label text.");
			window.TextLabel.StringValue = Text;

			logger.Info("Show window.");
			// Ordering the window front places it above the top edge, out of view;
			// StartShowAnimation then slides it down onto the screen.
			window.MakeKeyAndOrderFront(window);
			window.StartShowAnimation();
		}

		private void showUserNotification()
		{
			logger.Trace("showUserNotification...");

			// The using block disposes the managed wrapper once DeliverNotification has been
			// called.
			using (var notification = new NSUserNotification()) {
				notification.Title = Title;
				notification.InformativeText = Text;
				notification.DeliveryDate = DateTime.Now;
				notification.SoundName = NSUserNotification.NSUserNotificationDefaultSoundName;
				if (Clicked != null) {
					// The handler is added only when a click action exists, and only once for the
					// shared instance. didActivateNotification removes it again after the first
					// activation.
					NSUserNotificationCenter.DefaultUserNotificationCenter.DidActivateNotification -= didActivateNotification;
					NSUserNotificationCenter.DefaultUserNotificationCenter.DidActivateNotification += didActivateNotification;
				}
				// Returning true from this callback makes the center display the notification even
				// while the application is frontmost.
				NSUserNotificationCenter.DefaultUserNotificationCenter.ShouldPresentNotification = shouldPresentNotification;
				NSUserNotificationCenter.DefaultUserNotificationCenter.DeliverNotification(notification);
			}
		}

		/// <summary>
		/// Unsubscribes before invoking, so one subscription runs the handler at most once. An
		/// exception from Clicked is logged rather than passed back into the notification center's
		/// callback.
		/// </summary>
		private void didActivateNotification(object sender, UNCDidActivateNotificationEventArgs args)
		{
			logger.Trace("didActivateNotification...");

			NSUserNotificationCenter.DefaultUserNotificationCenter.DidActivateNotification -= didActivateNotification;
			if (Clicked != null) {
				try {
					Clicked(this, EventArgs.Empty);
				} catch (Exception e) {
					logger.Error(e);
				}
			}
		}

		private bool shouldPresentNotification(NSUserNotificationCenter center, NSUserNotification notification)
		{
			logger.Trace("shouldPresentNotification...");

			return true;
		}

		public static void Show(string title, string text, EventHandler clicked)
		{
			logger.Trace("Show...");

			Show(title, text, clicked, true);
		}

		/// <summary>
		/// Arguments are checked before RemoveOldMessages, so invalid input leaves notifications
		/// that were already delivered in place. The shared message is created on first use and
		/// afterwards only has its title, text and handler replaced, so a new call also replaces
		/// the handler of an earlier notice that has not been clicked yet.
		/// </summary>
		public static void Show(string title, string text, EventHandler clicked, bool removeOldMessages)
		{
			logger.Trace("Show...");

			if (string.IsNullOrEmpty(title)) {
				throw new ArgumentNullException("title");
			}
			if (string.IsNullOrEmpty(text)) {
				throw new ArgumentNullException("text");
			}
			if (removeOldMessages) {
				RemoveOldMessages();
			}

			if (message == null) {
				message = new Message(title, text, clicked);
			} else {
				message.Title = title;
				message.Text = text;
				message.Clicked = clicked;
			}
			message.Show();
		}

		/// <summary>
		/// Only the major part of Environment.OSVersion is compared with 12: at or above it the
		/// notification center is used, below it the fallback window.
		/// </summary>
		private static bool CanUseUserNotificationCenter()
		{
			logger.Trace("CanUseUserNotificationCenter...");

			if (Environment.OSVersion.Version.Major >= 12) {
				logger.Info("Yes.");
				return true;
			} else {
				logger.Info("No.");
				return false;
			}
		}

		/// <summary>
		/// Clears only notifications delivered through the notification center; a fallback window
		/// already on screen stays.
		/// </summary>
		public static void RemoveOldMessages()
		{
			logger.Trace("RemoveOldMessages...");

			if (CanUseUserNotificationCenter()) {
				logger.Trace("Remove all delivered notifications.");
				NSUserNotificationCenter.DefaultUserNotificationCenter.RemoveAllDeliveredNotifications();
			}
		}

		/// <summary>
		/// The single instance reused by both static Show overloads; null until the first call.
		/// </summary>
		private static Message message = null;

		class MessageWindow : NSWindow
		{
			static BaseLogger logger = new BaseLogger("JalvaNia", "MessageWindow");

			/// <summary>
			/// With a main screen 1440 wide and 900 high, the frame starts at x 1127 (1440 - 298 -
			/// 15) and y 950. Its right edge is 15 points inside the screen and its bottom edge 50
			/// points above the top, so it begins out of view.
			/// </summary>
			public MessageWindow() : base(
					new RectangleF(NSScreen.MainScreen.Frame.Width - 298 - 15, NSScreen.MainScreen.Frame.Height + 50, 298, 64), 
					NSWindowStyle.Borderless, 
					NSBackingStore.Buffered,
					false)
			{
				logger.Trace("MessageWindow...");
				Initialize();
			}
			
			/// <summary>
			/// This constructor skips Initialize, so ImageView, both labels and the animation stay
			/// null for a window built this way.
			/// </summary>
			public MessageWindow (IntPtr handle) : base (handle)
			{
				logger.Trace("MessageWindow...");
			}

			public NSImageView ImageView { get; private set; }

			public NSTextField TitleLabel { get; private set; }

			public NSTextField TextLabel { get; private set; }

			/// <summary>
			/// Builds the rounded content view, the icon and both labels, and creates the one
			/// NSViewAnimation whose end event drives the show, hover-timer and close cycle.
			/// </summary>
			void Initialize ()
			{
				logger.Trace("Initialize...");

				logger.Info("Configure window.");

				viewAnimation = new NSViewAnimation();
				viewAnimation.AnimationDidEnd += animationDidEnd;
				// Keeps the window object usable after Close so the fallback path can reopen it
				// through Reset.
				ReleasedWhenClosed = false;
				// With a clear, non-opaque background, only RoundedView's rounded shape and the
				// shadow are visible.
				IsOpaque = false;
				BackgroundColor = NSColor.Clear;
				HasShadow = true;
				Level = NSWindowLevel.Floating;
				AcceptsMouseMovedEvents = true;

				var rectangle = new RectangleF(0, 0, ContentView.Frame.Width, ContentView.Frame.Height);
				logger.Info("Create content view.");
				var contentView = new RoundedView(rectangle);
				logger.Info("Add content view to window.");
				ContentView.AddSubview(contentView);

				var imageViewSize = 32F;

				// In the 298 by 64 content area the 32-point icon sits at x 6, y 26 (64 - 32 - 6),
				// 6 points from the left and top edges.
				rectangle = new RectangleF(6, ContentView.Frame.Height - imageViewSize - 6, imageViewSize, imageViewSize);
				logger.Info("Create image view.");
				ImageView = new NSImageView(rectangle);

				logger.Info("Add image view to window.");
				contentView.AddSubview(ImageView);

				var titleLabelHeight = 20F;

				// The title starts 6 points right of the icon: 6 + 32 + 6 = 44. Its y is 26 + 32 -
				// 20 - 1 = 37 and its width 298 - 44 - 6 = 248, so its top lies one point below
				// the icon's top.
				var titleLabelLeft = ImageView.Frame.Left + ImageView.Frame.Width + 6;

				var titleLabelTop = ImageView.Frame.Top + ImageView.Frame.Height - titleLabelHeight - 1;

				rectangle = new RectangleF(titleLabelLeft, titleLabelTop, ContentView.Frame.Width - titleLabelLeft - 6, titleLabelHeight);
				logger.Info("Create title label.");
				TitleLabel = new NSTextField(rectangle);
				TitleLabel.Font = NSFontManager.SharedFontManager.FontWithFamily("Lucida Grande", 
				                                                                 NSFontTraitMask.Bold,
				                                                                 0,
				                                                                 12);
				TitleLabel.Cell.BackgroundStyle = NSBackgroundStyle.Raised;
				TitleLabel.Bezeled = false;
				TitleLabel.Editable = false;
				TitleLabel.Selectable = false;
				TitleLabel.DrawsBackground = false;
				TitleLabel.Cell.LineBreakMode = NSLineBreakMode.TruncatingTail;

				logger.Info("Add title label to window.");
				contentView.AddSubview(TitleLabel);

				var textLabelLeft = TitleLabel.Frame.Left;

				var textLabelTop = ContentView.Frame.Top + 6;

				// The text fills the space from 6 points above the bottom up to the title: with
				// the title at y 37 it is 31 points high, word-wrapped and truncated on its last
				// visible line.
				rectangle = new RectangleF(textLabelLeft, textLabelTop, TitleLabel.Frame.Width, TitleLabel.Frame.Top - 6);
				logger.Info("Create text label.");
				TextLabel = new NSTextField(rectangle);
				TextLabel.Font = NSFontManager.SharedFontManager.FontWithFamily("Lucida Grande", 
				                                                                NSFontTraitMask.Unbold,
				                                                                0,
				                                                                11);
				TextLabel.Cell.BackgroundStyle = NSBackgroundStyle.Raised;
				TextLabel.Bezeled = false;
				TextLabel.Editable = false;
				TextLabel.Selectable = false;
				TextLabel.DrawsBackground = false;
				TextLabel.TextColor = NSColor.DisabledControlText;
				TextLabel.Cell.LineBreakMode = NSLineBreakMode.ByWordWrapping;
				TextLabel.Cell.TruncatesLastVisibleLine = true;

				logger.Info("Add text view to window.");
				contentView.AddSubview(TextLabel);
			}
			/// <summary>
			/// Reused for both directions; isHideAnimation tells animationDidEnd which one
			/// finished.
			/// </summary>
			private NSViewAnimation viewAnimation = null;

			/// <summary>
			/// After the hide animation the window is closed. After the show animation any old
			/// timer is freed, and a new hover timer starts unless a click during the slide has
			/// already closed the window.
			/// </summary>
			private void animationDidEnd(object sender, EventArgs e)
			{
				logger.Trace("animationDidEnd...");

				if (isHideAnimation) {
					InvokeOnMainThread(new Selector("closeMessage:"), this);
				} else {
					InvokeOnMainThread(new Selector("freeTimer:"), this);
					if (!isMessageClosed) {
						InvokeOnMainThread(new Selector("createTimer:"), this);
					}
				}
			}

			private System.Threading.Timer timer = null; 

			[Export("freeTimer:")]
			private void freeTimer()
			{
				logger.Trace("freeTimer...");

				if (timer != null) {
					timer.Dispose();
					timer = null;
				}
			}

			[Export("createTimer:")]
			private void createTimer()
			{
				logger.Trace("createTimer...");

				// Fires every 250 ms on a thread-pool thread; each tick runs on the main thread, so
				// the window state it reads and the counters Reset clears are not raced.
				timer = new Timer(state => InvokeOnMainThread(() => timerCallback(state)), null, 0, 250);
			}

			private bool isMessageClosed = false;
			/// <summary>
			/// Ticks counted with the mouse outside the window; at 24 the hide animation starts.
			/// </summary>
			private int mouseOutCount = 0;

			/// <summary>
			/// At 250 ms per tick, a count starting at 0 reaches 24 after 24 outside ticks, and the
			/// next outside tick starts hiding, about six seconds in all. Moving the mouse in sets
			/// a nonzero count to 16, so after it leaves again, hiding takes 8 more ticks plus one,
			/// about two seconds. A count of 0 stays 0 while the mouse is inside.
			/// </summary>
			private void timerCallback(object state)
			{
				logger.Trace("timerCallback...");

				if (isMessageClosed) {
					return;
				}
				// The position is in window coordinates, so it is compared with 0 and the frame's
				// size.
				var mousePosition = MouseLocationOutsideOfEventStream;
				if (mousePosition.X >= 0 && mousePosition.X <= Frame.Width &&
				    mousePosition.Y >= 0 && mousePosition.Y <= Frame.Height) {
					if (mouseOutCount > 0) {
						mouseOutCount = 16;
					}
				} else {
					if (mouseOutCount >= 24) {
						// The timer keeps ticking during the fade, and this check stops each tick
						// from restarting it.
						if (!viewAnimation.IsAnimating()) {
							InvokeOnMainThread(new Selector("StartHideAnimation:"), this);
						}
					} else {
						mouseOutCount++;
					}
				}
			}

			public EventHandler Clicked { get; set; }

			/// <summary>
			/// The window is closed before Clicked runs. An exception from the handler is logged
			/// and not passed on into AppKit's event handling.
			/// </summary>
			public override void MouseUp(NSEvent theEvent)
			{
				logger.Trace("MouseUp...");

				base.MouseUp(theEvent);

				closeMessage();
				if (Clicked != null) {
					try {
						Clicked(this, EventArgs.Empty);
					} catch (Exception e) {
						logger.Error(e);
					}
				}
			}

			/// <summary>
			/// Needed before a closed window is reused: a leftover isMessageClosed would make ticks
			/// return early and stop animationDidEnd from starting the timer. Alpha goes back to 1
			/// after the fade-out, and the size is kept while the origin returns above the screen.
			/// </summary>
			public void Reset()
			{
				logger.Trace("Reset...");

				isMessageClosed = false;
				mouseOutCount = 0;
				AlphaValue = 1;
				SetFrame(new RectangleF(NSScreen.MainScreen.Frame.Width - 298 - 15, NSScreen.MainScreen.Frame.Height + 50, Frame.Width, Frame.Height), false, false);
			}

			/// <summary>
			/// Setting isMessageClosed first makes any tick still queued return without acting; the
			/// timer is disposed afterwards.
			/// </summary>
			[Export("closeMessage:")]
			private void closeMessage()
			{
				logger.Trace("closeMessage...");

				isMessageClosed = true;
				Close();
				InvokeOnMainThread(new Selector("freeTimer:"), this);
			}

			private bool isHideAnimation = false;

			/// <summary>
			/// Moves the window 50 points to the right while fading it out over one second. Any
			/// running show animation is stopped first, and the fade starts from the window's
			/// current frame.
			/// </summary>
			[Export("StartHideAnimation:")]	
			public void StartHideAnimation()
			{
				logger.Trace("StartHideAnimation...");

				if (viewAnimation.IsAnimating()) {
					viewAnimation.StopAnimation();
				}
				isHideAnimation = true;
				var dictionary = new NSMutableDictionary();
				dictionary.SetValueForKey(this, NSViewAnimation.TargetKey);
				dictionary.SetValueForKey(NSViewAnimation.FadeOutEffect, NSViewAnimation.EffectKey);
				dictionary.SetValueForKey(NSValue.FromRectangleF(Frame), NSViewAnimation.StartFrameKey);
				dictionary.SetValueForKey(NSValue.FromRectangleF(new RectangleF(Frame.X + Frame.Width + 50, Frame.Y, Frame.Width, Frame.Height)), NSViewAnimation.EndFrameKey);

				viewAnimation.CurrentProgress = 0;
				viewAnimation.ViewAnimations = new NSMutableDictionary[] { dictionary };
				viewAnimation.Duration = 1;
				viewAnimation.AnimationBlockingMode = NSAnimationBlockingMode.Nonblocking;
				viewAnimation.StartAnimation();
			}

			/// <summary>
			/// Slides the window from its current frame down to y = screen height - 64 - 33, for
			/// example 803 on a 900-point-high screen, which leaves its top edge 33 points below
			/// the top of the screen. CurrentProgress is reset because the same animation object is
			/// reused.
			/// </summary>
			public void StartShowAnimation()
			{
				logger.Trace("StartShowAnimation...");

				if (viewAnimation.IsAnimating()) {
					viewAnimation.StopAnimation();
				}
				isHideAnimation = false;
				var dictionary = new NSMutableDictionary();
				dictionary.SetValueForKey(this, NSViewAnimation.TargetKey);
				dictionary.SetValueForKey(NSValue.FromRectangleF(Frame), NSViewAnimation.StartFrameKey);
				dictionary.SetValueForKey(NSValue.FromRectangleF(new RectangleF(Frame.X, NSScreen.MainScreen.Frame.Height - 64 - 33, Frame.Width, Frame.Height)), NSViewAnimation.EndFrameKey);

				viewAnimation.CurrentProgress = 0;
				viewAnimation.ViewAnimations = new NSMutableDictionary[] { dictionary };
				viewAnimation.Duration = 1;
				viewAnimation.AnimationBlockingMode = NSAnimationBlockingMode.Nonblocking;
				viewAnimation.StartAnimation();
			}

			private class RoundedView : NSView
			{
				static BaseLogger logger = new BaseLogger("JalvaNia", "RoundedView");

				public RoundedView(RectangleF frameRect):base(frameRect)
				{
					logger.Trace("RoundedView...");
					Initialize();
				}

				void Initialize ()
				{
					logger.Trace("Initialize...");
				}

				/// <summary>
				/// Fills the frame as a rounded rectangle of radius 5 in white, then paints a
				/// vertical gradient from light gray to white over it. The shadow is invalidated
				/// afterwards so it follows the rounded shape rather than the square window.
				/// </summary>
				public override void DrawRect(RectangleF dirtyRect)
				{
					logger.Trace("DrawRect...");

					using (var path = NSBezierPath.FromRoundedRect(Frame, 5, 5)) {
						NSColor.White.Set();
						using (var gradient = new NSGradient(NSColor.FromCalibratedRgba(.9f, .9f, .9f, 1), NSColor.FromCalibratedRgba(1, 1, 1, 1))) {
							path.Fill();
							gradient.DrawInBezierPath(path, 90);
						}
					}

					Window.InvalidateShadow();
				}
			}
		}
	}
}
