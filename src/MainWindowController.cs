/*
 * Controls the main window: the parameterless constructor loads the window from the interface
 * named MainWindow, and every constructor then runs Initialize, which sets the window title to the
 * product name whenever a window is present. The Window property hands back the base window cast
 * to the MainWindow class.
 */
using System;
using MonoMac.Foundation;
using MonoMac.AppKit;

namespace JalvaNia
{
    [Register ("MainWindowController")]
    public class MainWindowController : NSWindowController
    {
        #region Private Fields

        private static DalroTo.Common.BaseLogger logger = new DalroTo.Common.BaseLogger ("JalvaNia", "MainWindowController");

        #endregion

        #region Constructors

        #region (nint handle)
        public MainWindowController(nint handle) : base (handle)
        {
            logger.Trace ("MainWindowController...");

            this.Initialize ();
        }
        #endregion

        #region (NSCoder coder)
        /// <summary>
        /// Export binds this constructor to initWithCoder: so the controller can be decoded from an
        /// archived interface.
        /// </summary>
        [Export ("initWithCoder:")]
        public MainWindowController(NSCoder coder) : base (coder)
        {
            logger.Trace ("MainWindowController...");

            this.Initialize ();
        }
        #endregion

        #region ()
        public MainWindowController() : base ("MainWindow")
        {
            logger.Trace ("MainWindowController...");

            this.Initialize ();
        }
        #endregion

        #endregion

        #region Public Properties

        #region public new MainWindow Window {get}
        /// <summary>
        /// The new modifier hides the base property so callers get the MainWindow type; the cast
        /// throws if the loaded window is some other class.
        /// </summary>
        public new MainWindow Window {
            get { return (MainWindow) base.Window; }
        }
        #endregion

        #endregion

        #region private methods

        #region void Initialize()
        void Initialize()
        {
            logger.Trace ("Initialize...");

            // Only the constructor with the interface file's name has a window here; the handle and
            // coder constructors have none to title.
            if (this.Window == null)
            {
                return;
            }
            this.Window.Title = AppDelegate.ProductName;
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
