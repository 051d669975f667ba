/*
 * Defines the settings window class, registered under the Objective-C name SettingsWindow. Both
 * constructors, the one wrapping an existing native handle and the one used when unarchiving from
 * a coder, call Initialize, which only logs.
 */
using System;
using DalroTo.Common;
using MonoMac.AppKit;
using MonoMac.Foundation;
using MonoMac.ObjCRuntime;

namespace JalvaNia
{
    [Register("SettingsWindow")]
    public class SettingsWindow : NSWindow
    {
        #region Private Static Variables
        private static BaseLogger logger = new BaseLogger("JalvaNia", "SettingsWindow");
        #endregion Private Static Variables

        #region Constructors
        public SettingsWindow(IntPtr handle) : base(handle)
        {
            logger.Trace("SettingsWindow...");
            Initialize();
        }

        /// <summary>
        /// The initWithCoder: export lets native code create this window while loading it from an
        /// archive.
        /// </summary>
        [Export("initWithCoder:")]
        public SettingsWindow(NSCoder coder) : base(coder)
        {
            logger.Trace("SettingsWindow...");
            Initialize();
        }

        void Initialize()
        {
            logger.Trace("Initialize...");
        }

        void ReleaseDesignerOutlets()
        {
        }
        #endregion Constructors
    }
}
