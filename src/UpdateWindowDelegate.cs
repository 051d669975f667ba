/*
 * Window delegate that tears down the update window's controller when the window closes. WillClose
 * disposes the controller that AppDelegate holds, which also disposes its updater, and then clears
 * that reference.
 */
using MonoMac.Foundation;
using MonoMac.AppKit;
using DalroTo.Common;
using MonoMac.CoreGraphics;

namespace JalvaNia
{
    public class UpdateWindowDelegate : NSWindowDelegate
    {
        #region - Construction & Destruction -

        public UpdateWindowDelegate()
        {
        }

        #endregion

        #region - Constants & Statics -

        private static BaseLogger logger = new DalroTo.Common.BaseLogger("JalvaNia", "UpdateWindowDelegate");

        #endregion

        #region - Overridden methods -

        public override void WillClose(NSNotification notification)
        {
            logger.Trace("WillClose...");

            // Guards against a controller that was already cleared; the reference is set to null
            // after Dispose so that it is not disposed a second time.
            if (AppDelegate.Current.UpdateWindowController != null)
            {
                AppDelegate.Current.UpdateWindowController.Dispose();
                AppDelegate.Current.UpdateWindowController = null;
            }
        }
        #endregion
    }
}
