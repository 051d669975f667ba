/*
 * Window class registered under the Objective-C name "UpdateWindow", so nib files can create it;
 * both constructors only log and call an empty Initialize.
 */
using System;
using MonoMac.Foundation;
using MonoMac.AppKit;
using DalroTo.Common;

namespace JalvaNia
{
    [Register("UpdateWindow")]
    public class UpdateWindow : NSWindow
    {
        #region - Constants & Statics -

        private static BaseLogger logger = new DalroTo.Common.BaseLogger("JalvaNia", "UpdateWindow");

        #endregion


        #region - Construction & Destruction -

        public UpdateWindow(IntPtr handle)
            : base(handle)
        {
            // Runs when an existing native window object is wrapped.
            logger.Trace("UpdateWindow...");
            Initialize();
        }

        /// <summary>
        /// Runs when the window is decoded from a nib.
        /// </summary>
        [Export("initWithCoder:")]
        public UpdateWindow(NSCoder coder)
            : base(coder)
        {
            logger.Trace("UpdateWindow...");
            Initialize();
        }

        #endregion

        #region Private Methods

        private void Initialize()
        {
            logger.Trace("Initialize...");
        }

        #endregion

        #region Private Helper Methods

        void ReleaseDesignerOutlets()
        {
        }

        #endregion
    }
}
