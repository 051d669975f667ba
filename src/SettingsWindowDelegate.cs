/*
 * Window delegate for the settings window that allows every close request and, as the window
 * closes, has the application's settings controller save, then disposes that controller and clears
 * the application's reference to it.
 */
using DalroTo.Common;
using MonoMac.Foundation;
using MonoMac.AppKit;

namespace JalvaNia
{
	public class SettingsWindowDelegate : NSWindowDelegate
	{
		private static BaseLogger logger = new BaseLogger("JalvaNia", "SettingsWindowDelegate");

		public SettingsWindowDelegate()
		{
		}

		public override bool WindowShouldClose(NSObject sender)
		{
			logger.Trace("WindowShouldClose...");

			return true;
		}

		public override void WillClose(NSNotification notification)
		{
			logger.Trace("WillClose...");

			if (AppDelegate.Current.SettingsWindowController != null) {
				AppDelegate.Current.SettingsWindowController.Save();
				AppDelegate.Current.SettingsWindowController.Dispose();
				AppDelegate.Current.SettingsWindowController = null;
			}
		}
	}
}
