/*
 * Defines the window class known to the Objective-C runtime as MainWindow; each of its three
 * constructors logs and then runs Initialize, which only writes a trace line, so the class adds no
 * behavior beyond NSWindow.
 */
using System;
using System.Web;
using MonoMac.AppKit;
using MonoMac.CoreGraphics;
using MonoMac.Foundation;

namespace JalvaNia
{
    [Register ("MainWindow")]
    public class MainWindow : NSWindow
    {
        #region Private Fields

        private static DalroTo.Common.BaseLogger logger = new DalroTo.Common.BaseLogger ("JalvaNia", "MainWindow");

        #endregion

        #region Constructors

        #region (nint handle)
        /// <summary>
        /// Wraps a native window that already exists, given by its handle.
        /// </summary>
        public MainWindow(nint handle) : base (handle)
        {
            logger.Trace ("MainWindow...");

            this.Initialize ();
        }
        #endregion

        #region (NSCoder coder)
        /// <summary>
        /// Export binds this to the initWithCoder: selector so the window can be decoded from an
        /// interface file.
        /// </summary>
        [Export ("initWithCoder:")]
        public MainWindow(NSCoder coder) : base (coder)
        {
            logger.Trace ("MainWindow...");

            this.Initialize ();
        }
        #endregion

        #region ()
        public MainWindow() 
        {
            logger.Trace ("MainWindow...");

            this.Initialize ();
        }
        #endregion

        #endregion

        #region Private Methods

        #region private void Initialize()
        void Initialize()
        {
            logger.Trace ("Initialize...");
        }
        #endregion

        #region private void ReleaseDesignerOutlets()
        private void ReleaseDesignerOutlets()
        {

        }
        #endregion

        #endregion
    }
}
