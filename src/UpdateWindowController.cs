/*
 * Drives the update window: it loads the "UpdateWindow" nib, starts an update check and reflects
 * the updater's progress in a status label, a progress bar and a download button. Initialize
 * creates the window delegate and the updater, subscribes to the updater's events and starts the
 * check. Each event handler then moves the UI to a new state: available, up to date, downloading,
 * completed or error. Completion runs the setup and exits. WindowDidLoad installs the delegate,
 * and Dispose unsubscribes and disposes the updater.
 */
using System;
using System.Linq;
using MonoMac.Foundation;
using MonoMac.AppKit;
using DalroTo.Common;

namespace JalvaNia
{
    [Register("UpdateWindowController")]
    public class UpdateWindowController : NSWindowController
    {
        #region - Constants & Statics -

        private static BaseLogger logger = new DalroTo.Common.BaseLogger("JalvaNia", "UpdateWindowController");

        #endregion

        #region - Constructing & Destructing -

        /// <summary>
        /// Called when created from unmanaged code
        /// </summary>
        public UpdateWindowController(IntPtr handle)
            : base(handle)
        {
            logger.Trace("UpdateWindowController...");
            Initialize();
        }

        /// <summary>
        /// Called when created directly from a XIB file
        /// </summary>
        [Export("initWithCoder:")]
        public UpdateWindowController(NSCoder coder)
            : base(coder)
        {
            logger.Trace("UpdateWindowController...");
            Initialize();
        }

        /// <summary>
        /// Call to load from the XIB/NIB file
        /// </summary>
        public UpdateWindowController()
            : base("UpdateWindow")
        {
            logger.Trace("UpdateWindowController...");
            Initialize();
        }

        #endregion
        
        #region - Properties -

        /// <summary>
        /// Hides the base property and casts the window to UpdateWindow. A null window stays null,
        /// and a window of any other class throws InvalidCastException.
        /// </summary>
        public new UpdateWindow Window
        {
            get
            {
                return (UpdateWindow)base.Window;
            }
        }

        #endregion

        #region - Overridden methods -

        /// <summary>
        /// Installs the delegate that was created in Initialize, so closing the window reaches
        /// UpdateWindowDelegate.WillClose.
        /// </summary>
        public override void WindowDidLoad()
        {
            logger.Trace("WindowDidLoad...");
            Window.Delegate = updateWindowDelegate;
            base.WindowDidLoad();
        }

        #endregion

        #region - Event triggered implementations -

        private void appUpdater_UpdateAvailable(object sender, EventArgs e)
        {
            logger.Trace("appUpdater_UpdateAvailable...");
            // The localized format receives the updater's version as argument {0}; enabling the
            // button is what allows the user to start a download.
            SetStatusText(String.Format(AppDelegate.GetLocalizedString("UpdateAvailable"), appUpdater.Version), false);
            SetProgressBarBlockStyle();
            downloadAndInstallButton.Enabled = true;
        }

        private void appUpdater_UpToDate(object sender, EventArgs e)
        {
            logger.Trace("appUpdater_UpToDate...");
            SetStatusText(AppDelegate.GetLocalizedString("AppIsUpToDate"), false);
            // The marquee is replaced by a static bar so the check no longer appears to be
            // running.
            SetProgressBarBlockStyle();
            downloadAndInstallButton.Enabled = false;
        }

        private void appUpdater_DownloadingUpdate(object sender, AppUpdater.DownloadingUpdateEventArgs e)
        {
            logger.Trace("appUpdater_DownloadingUpdate...");
            SetStatusText(String.Format(AppDelegate.GetLocalizedString("DownloadingUpdate"), appUpdater.Version), false);
            SetProgressBarBlockStyle();
            // The percent is written into the fixed 0 to 100 range that SetProgressBarBlockStyle
            // sets. For example, 42 fills 42 percent of the bar.
            progressIndicator.DoubleValue = e.Percent;
            downloadAndInstallButton.Enabled = false;
        }

        private void appUpdater_DownloadingUpdateCompleted(object sender, EventArgs e)
        {
            logger.Trace("appUpdater_DownloadingUpdateCompleted...");
            SetStatusText(String.Format(AppDelegate.GetLocalizedString("StartingSetupAndExit"), appUpdater.Version), false);
            SetProgressBarBlockStyle();
            // Forces the bar to full before the updater launches setup and exits.
            progressIndicator.DoubleValue = 100;
            downloadAndInstallButton.Enabled = false;
            appUpdater.RunSetupAndExit();
        }

        private void appUpdater_ErrorOccurred(object sender, AppUpdater.ErrorOccurredEventArgs e)
        {
            logger.Trace("appUpdater_ErrorOccurred...");
            // Network failures show a localized connection message; for any other exception, its
            // raw message is shown in red.
            if (e.Exception is System.Net.WebException)
            {
                SetStatusText(AppDelegate.GetLocalizedString("FailedToConnectToCortado"), true);
            }
            else
            {
                SetStatusText(e.Exception.Message, true);
            }
            SetProgressBarBlockStyle();
            downloadAndInstallButton.Enabled = false;
        }

        #endregion

        #region - Private methods -

        private void Initialize()
        {
            logger.Trace("Initialize...");

            // Created before the first read of Window, because that read can load the nib and
            // trigger WindowDidLoad, which assigns this delegate.
            updateWindowDelegate = new UpdateWindowDelegate();
            // The handle and coder constructors load no window, so there is nothing to fill or check.
            if (Window == null)
            {
                return;
            }
            // Outlets are filled while the nib loads, so they are only touched after the Window
            // check has passed.
            Window.Title = AppDelegate.GetLocalizedString("UpdateWindowTitle");
            downloadAndInstallButton.Enabled = false;
            downloadAndInstallButton.Target = this;
            // The selector must match the Export name on downloadAndInstallButton_Click.
            downloadAndInstallButton.Action = new MonoMac.ObjCRuntime.Selector("downloadAndInstallButton_Click:");
            appUpdater = new AppUpdater("https://updates.example/downloads/cloudprinterconnector/downloads.txt", Cortado.CloudPrinting.Logic.GetTempPath());
            // Every handler is attached before the check starts, so no event is missed.
            appUpdater.UpdateAvailable += new EventHandler(appUpdater_UpdateAvailable);
            appUpdater.UpToDate += new EventHandler(appUpdater_UpToDate);
            appUpdater.DownloadingUpdate += new EventHandler<AppUpdater.DownloadingUpdateEventArgs>(appUpdater_DownloadingUpdate);
            appUpdater.DownloadingUpdateCompleted += new EventHandler(appUpdater_DownloadingUpdateCompleted);
            appUpdater.ErrorOccurred += new EventHandler<AppUpdater.ErrorOccurredEventArgs>(appUpdater_ErrorOccurred);

            // The UI shows an animated marquee until one of the result handlers switches the bar
            // back to block style.
            SetStatusText(AppDelegate.GetLocalizedString("CheckingForUpdates"), false);
            SetProgressBarMarqueeStyle();
            appUpdater.CheckForUpdateAsync();
        }

        /// <summary>
        /// Red text marks an error. Other messages use the standard control text color, which also
        /// resets the color after an earlier error.
        /// </summary>
        private void SetStatusText(string text, bool error)
        {
            logger.Trace("SetStatusText...");
            statusLabel.StringValue = text;
            if (error)
            {
                statusLabel.TextColor = NSColor.Red;
            }
            else
            {
                statusLabel.TextColor = NSColor.ControlText;
            }
        }

        private void SetProgressBarBlockStyle()
        {
            logger.Trace("SetProgressBarBlockStyle...");
            // The range is reset only when leaving marquee mode, so repeated calls during a
            // download keep the current value.
            if (progressIndicator.Indeterminate)
            {
                progressIndicator.StopAnimation(this);
                progressIndicator.Indeterminate = false;
                progressIndicator.MinValue = 0;
                progressIndicator.MaxValue = 100;
            }
        }

        private void SetProgressBarMarqueeStyle()
        {
            logger.Trace("SetProgressBarMarqueeStyle...");
            if (!progressIndicator.Indeterminate)
            {
                progressIndicator.Indeterminate = true;
            }
            // Animation starts even if the bar was already indeterminate.
            progressIndicator.StartAnimation(this);
        }
        #endregion

        #region - Outlets and Actions -

        [Export("downloadAndInstallButton_Click:")]
        void downloadAndInstallButton_Click(NSObject sender)
        {
            logger.Trace("downloadAndInstallButton_Click...");
            // Disabling the button first prevents a second download from starting while the first
            // is still running.
            downloadAndInstallButton.Enabled = false;
            appUpdater.DownloadUpdateAsync();
        }

        #endregion

        #region - Overridden Methods -

        /// <summary>
        /// Unsubscribing with new delegate instances works, because delegates compare equal by
        /// target and method. Clearing appUpdater makes a second Dispose skip this block.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            logger.Trace("Dispose...");
            if (disposing)
            {
                if (appUpdater != null)
                {
                    logger.Info("Remove events from app updater.");
                    appUpdater.UpdateAvailable -= new EventHandler(appUpdater_UpdateAvailable);
                    appUpdater.UpToDate -= new EventHandler(appUpdater_UpToDate);
                    appUpdater.DownloadingUpdate -= new EventHandler<AppUpdater.DownloadingUpdateEventArgs>(appUpdater_DownloadingUpdate);
                    appUpdater.DownloadingUpdateCompleted -= new EventHandler(appUpdater_DownloadingUpdateCompleted);
                    appUpdater.ErrorOccurred -= new EventHandler<AppUpdater.ErrorOccurredEventArgs>(appUpdater_ErrorOccurred);
                    logger.Info("Dispose app updater.");
                    appUpdater.Dispose();
                    logger.Info("Set app updater to null.");
                    appUpdater = null;
                }
            }
            logger.Info("Call base.Dispose.");
            base.Dispose(disposing);
        }

        #endregion

        #region Private Fields

        private UpdateWindowDelegate updateWindowDelegate;
        private AppUpdater appUpdater;

        #endregion

        #region Properties

        [Outlet]
        NSTextField statusLabel { get; set; }

        [Outlet]
        NSProgressIndicator progressIndicator { get; set; }

        [Outlet]
        NSButton downloadAndInstallButton { get; set; }

        #endregion

        #region Private Helper Methods

        void ReleaseDesignerOutlets()
        {
            if (statusLabel != null)
            {
                statusLabel.Dispose();
                statusLabel = null;
            }
            if (progressIndicator != null)
            {
                progressIndicator.Dispose();
                progressIndicator = null;
            }
            if (downloadAndInstallButton != null)
            {
                downloadAndInstallButton.Dispose();
                downloadAndInstallButton = null;
            }
        }
        #endregion
    }
}
