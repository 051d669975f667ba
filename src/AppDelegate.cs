/*
 * Runs a menu-bar front end for a background print controller. FinishedLaunching builds a
 * status-bar item with a menu and then starts the controller. The handlers for the controller's
 * static ExceptionOccured and ProgressChanged events turn them into localized notifications,
 * tooltip text and icon changes. Error state is shared through Logic.LastErrorString and
 * Logic.LastErrorShown: the exception handler writes both, UpdateAppStatus and GetAppStatusText
 * read them to pick the warning icon and text suffix, and the message menu item marks the error as
 * shown. A distributed notification or an app reopen brings the settings window forward.
 */
using System;
using System.Drawing;
using MonoMac.Foundation;
using MonoMac.AppKit;
using MonoMac.ObjCRuntime;
using Cortado.CloudPrinting;
using DalroTo.Common;

namespace JalvaNia
{
    /// <summary>
    /// Registered under the Objective-C name AppDelegate so native code can refer to this class by
    /// that name.
    /// </summary>
    [Register("AppDelegate")]
    public class AppDelegate : NSApplicationDelegate
    {
        /// <summary>
        /// One logger shared by every instance and by the static members, including the static
        /// constructor and certificate callback.
        /// </summary>
        static BaseLogger logger = new BaseLogger("JalvaNia", "AppDelegate");

        /// <summary>
        /// Read only by serverCertificateValidationCallback. While false, any certificate with a
        /// policy error fails validation; when true, such certificates are accepted after the
        /// errors are logged.
        /// </summary>
        static bool ignoreServerCertificateErrors = false;

        #region Constructors

        public AppDelegate()
        {
            logger.Trace("AppDelegate...");

            // Each construction overwrites Current, so the most recently created delegate wins;
            // before any instance exists, Current is null.
            AppDelegate.Current = this;

            // These subscriptions go to static events and are never removed in this class, so the
            // handlers stay attached for the life of the process. Because the handlers call
            // UpdateAppStatus, which writes statusItem, they depend on createSystemStatusBarIcon
            // having run first.
            Cortado.CloudPrinting.Logic.Controller.ExceptionOccured += controller_ExceptionOccured;
            Cortado.CloudPrinting.Logic.Controller.ProgressChanged += controller_ProgressChanged;

            // The 'as' cast yields null if the default center is not an NSNotificationCenter. In
            // that case the error is only logged, and a later launch's notification is never
            // received.
            NSNotificationCenter notificationCenter = NSDistributedNotificationCenter.DefaultCenter as NSNotificationCenter;
            if (notificationCenter == null)
            {
                logger.Error("Default distributed notification center is null.");
            }
            else
            {
                logger.Info("Register to be able to receive already running notification.");

                // The selector string must match the Export name on receivedNotification. The name
                // filter limits delivery to the already-running message, and the null object
                // accepts it from any sender.
                notificationCenter.AddObserver(this, new Selector("receivedNotification:"), new NSString(MainClass.AlreadyRunningMessageName), null);
            }
        }

        /// <summary>
        /// Runs once, before the type is first used, and adds the callback to the process-wide
        /// ServicePointManager. From then on, every HTTPS connection made through that API in the
        /// process goes through serverCertificateValidationCallback.
        /// </summary>
        static AppDelegate()
        {
            logger.Trace("AppDelegate...");

            System.Net.ServicePointManager.ServerCertificateValidationCallback += new System.Net.Security.RemoteCertificateValidationCallback(serverCertificateValidationCallback);
        }
        #endregion Constructors

        #region Instance
        /// <summary>
        /// Lets static code and other classes reach the delegate without holding a reference to it;
        /// it is set only by the instance constructor.
        /// </summary>
        public static AppDelegate Current
        {
            get;
            private set;
        }
        #endregion Instance

        #region References
        /// <summary>
        /// Created on first use by ShowSettingsForm and reused afterwards, so the settings window
        /// keeps its state between openings.
        /// </summary>
        public SettingsWindowController SettingsWindowController
        {
            get;
            set;
        }

        public UpdateWindowController UpdateWindowController
        {
            get;
            set;
        }
        #endregion References

        #region Constants
        /// <summary>
        /// Each status has a pair of image names: the plain one becomes statusItem.Image and the
        /// selected one becomes AlternateImage. UpdateAppStatus always sets both together.
        /// </summary>
        const string activeIconName = "menubar_icon_active_18x18";
        const string processingIconName = "menubar_icon_processing_18x18";
        const string errorIconName = "menubar_icon_warning_18x18";
        const string stoppedIconName = "menubar_icon_stopped_18x18";
        const string selectedActiveIconName = "menubar_icon_active_selected_18x18";
        const string selectedProcessingIconName = "menubar_icon_processing_selected_18x18";
        const string selectedErrorIconName = "menubar_icon_warning_selected_18x18";
        const string selectedStoppedIconName = "menubar_icon_stopped_selected_18x18";
        #endregion Constants

        #region Fields
        /// <summary>
        /// All of these are null until createSystemStatusBarIcon assigns them during
        /// FinishedLaunching.
        /// </summary>
        NSMenu notifyMenu;
        NSMenuItem miMessage;
        NSMenuItem miMessageSeparator;
        NSMenuItem miSettings;
        NSMenuItem miStartStop;
        NSMenuItem miRefreshNow;
        NSMenuItem miCheckForUpdate;
        NSMenuItem miExit;
        NSStatusItem statusItem;
        #endregion Fields

        /// <summary>
        /// Used as the alert's informative text, as the title of non-modal messages, and as the
        /// prefix of the status-item tooltip.
        /// </summary>
        public static string ProductName
        {
            get
            {
                return "DalroTo Cloud Printer Connector";
            }
        }

        #region Event Handler
        /// <summary>
        /// This Export name is the selector registered with the notification center in the
        /// constructor; if the two differ, the notification is never routed here.
        /// </summary>
        [Export("receivedNotification:")]
        void receivedNotification(NSNotification notification)
        {
            logger.Trace("receivedNotification...");

            if (notification == null)
            {
                logger.Info("Notification is null.");
                return;
            }
            else if (String.IsNullOrEmpty(notification.Name))
            {
                logger.Info("Notification name is null or empty.");
                return;
            }

            // The match is ordinal and case-insensitive, and any other notification name is
            // ignored.
            if (String.Equals(notification.Name, MainClass.AlreadyRunningMessageName, StringComparison.OrdinalIgnoreCase))
            {
                logger.Info("Received already running message. Show settings form.");
                ShowSettingsForm();
            }
        }

        /// <summary>
        /// Opens the settings window whether or not windows are visible, and returns false so
        /// AppKit does no default reopen handling of its own.
        /// </summary>
        public override bool ApplicationShouldHandleReopen(NSApplication sender, bool hasVisibleWindows)
        {
            logger.Trace("ApplicationShouldHandleReopen...");

            ShowSettingsForm();
            return false;
        }
        #endregion Event Handler

        #region Private Methods
        /// <summary>
        /// The return value decides whether the TLS handshake continues: true accepts the server
        /// certificate and false aborts the request. For example, a RemoteCertificateNameMismatch
        /// error is rejected unless ignoreServerCertificateErrors is true.
        /// </summary>
        static bool serverCertificateValidationCallback(Object sender, System.Security.Cryptography.X509Certificates.X509Certificate certificate, System.Security.Cryptography.X509Certificates.X509Chain chain, System.Net.Security.SslPolicyErrors sslPolicyErrors)
        {
            logger.Info("serverCertificateValidationCallback...");

            if (sslPolicyErrors == System.Net.Security.SslPolicyErrors.None)
            {
                logger.Info("No server certificate errors.");
                return true;
            }
            else
            {
                if (ignoreServerCertificateErrors)
                {
                    logger.Info(String.Format("Ignore server certificate errors: '{0}'", sslPolicyErrors));
                    return true;
                }
                else
                {
                    logger.Info(String.Format("Server certificate errors: '{0}'", sslPolicyErrors));
                    return false;
                }
            }
        }

        /// <summary>
        /// Looks the key up in the main bundle's localized strings. Callers pass many results
        /// straight into String.Format, so a localized text that references more arguments than the
        /// caller supplies throws FormatException.
        /// </summary>
        public static string GetLocalizedString(string keyName)
        {
            if (String.IsNullOrEmpty(keyName))
                throw new ArgumentNullException("keyName");

            String localizedValue = NSBundle.MainBundle.LocalizedString(keyName, "bla");
            return localizedValue;
        }
        #endregion Private Methods

        #region Controller Event Handler
        /// <summary>
        /// Maps each known exception type to a localized message and sets three flags: whether to
        /// open settings, whether to pop up a notification, and which click handler to attach. It
        /// then records the message and refreshes the icon and tooltip.
        /// </summary>
        void controller_ExceptionOccured(object sender, UIController.ExceptionEventArgs e)
        {
            logger.Trace("controller_ExceptionOccured...");

            // Any exception type not matched below keeps its raw Message text.
            String message = e.Value.Message;
            EventHandler clicked = null;
            bool showSettingsForm = false;
            // When this is cleared, the message is recorded but never popped up. It then surfaces
            // only through the warning icon and the message menu item.
            bool logErrorTimeBased = true;

            // PrinterCommunicationException
            if (e.Value is PrinterCommunicationException)
            {
                PrinterCommunicationException exception = (e.Value as PrinterCommunicationException);
                message = String.Format(GetLocalizedString("ErrorPrinterCommunication"), exception.PrinterName, exception.InnerException.Message);
            }
            else if (e.Value is Cortado.CloudPrinting.Controller.ServerCommunicationException)
            {
                Cortado.CloudPrinting.Controller.ServerCommunicationException exception = (e.Value as Cortado.CloudPrinting.Controller.ServerCommunicationException);
                // A 401 response is treated as bad credentials, so the settings window is opened
                // so they can be corrected.
                if (exception.HttpStatusCode == System.Net.HttpStatusCode.Unauthorized)
                {
                    message = GetLocalizedString("InvalidUserNameOrPassword");
                    showSettingsForm = true;
                }
                else
                {
                    message = String.Format(GetLocalizedString("ErrorServerCommunication"), exception.InnerException.Message);
                    // Any other server status suppresses the popup, which keeps repeated
                    // connection failures from producing a notification each time.
                    logErrorTimeBased = false;
                }
            }
            else if (e.Value is NotConfiguredException)
            {
                NotConfiguredException exception = (e.Value as NotConfiguredException);
                // A NotConfiguredType without a case here keeps the raw exception message, but the
                // settings window is still opened.
                switch (exception.Type)
                {
                    case NotConfiguredType.ServerName:
                        message = GetLocalizedString("ServerNameNotConfigured");
                        break;
                    case NotConfiguredType.UserName:
                        message = GetLocalizedString("UserNameNotConfigured");
                        break;
                    case NotConfiguredType.UserPassword:
                        message = GetLocalizedString("UserPasswordNotConfigured");
                        break;
                    default:
                        break;
                }
                showSettingsForm = true;
                // Clicking this notification opens settings through notConfiguredMessageClicked.
                clicked = notConfiguredMessageClicked;
            }
            else if (e.Value is Cortado.CloudPrinting.DefaultPrinterNotFoundException)
            {
                message = GetLocalizedString("DefaultPrinterNotFound");
            }
            else if (e.Value is Cortado.CloudPrinting.Controller.DriverNotFoundException)
            {
                Cortado.CloudPrinting.Controller.DriverNotFoundException exception = (e.Value as Cortado.CloudPrinting.Controller.DriverNotFoundException);
                message = String.Format(GetLocalizedString("DriverNotSupported"), exception.Driver);
            }
            else if (e.Value is Cortado.CloudPrinting.Controller.PrinterNotFoundException)
            {
                Cortado.CloudPrinting.Controller.PrinterNotFoundException exception = (e.Value as Cortado.CloudPrinting.Controller.PrinterNotFoundException);
                message = String.Format(GetLocalizedString("PrinterNotFound"), exception.PrinterName);
            }
            else if (e.Value is Cortado.CloudPrinting.Controller.FileTypeNotSupportedException)
            {
                Cortado.CloudPrinting.Controller.FileTypeNotSupportedException exception = (e.Value as Cortado.CloudPrinting.Controller.FileTypeNotSupportedException);
                message = String.Format(GetLocalizedString("FileTypeNotSupported"), exception.Extension);
            }
            else if (e.Value is Cortado.CloudPrinting.Controller.FileNotFoundException)
            {
                Cortado.CloudPrinting.Controller.FileNotFoundException exception = (e.Value as Cortado.CloudPrinting.Controller.FileNotFoundException);
                message = String.Format(GetLocalizedString("FileNotFoundInFolder"), exception.File, exception.FolderName);
            }
            else if (e.Value is Cortado.CloudPrinting.Controller.FolderNotFoundException)
            {
                Cortado.CloudPrinting.Controller.FolderNotFoundException exception = (e.Value as Cortado.CloudPrinting.Controller.FolderNotFoundException);
                message = String.Format(GetLocalizedString("FolderNotFound"), exception.Folder);
            }
            else if (e.Value is Cortado.CloudPrinting.TPViewDllPrintException)
            {
                Cortado.CloudPrinting.TPViewDllPrintException exception = (e.Value as Cortado.CloudPrinting.TPViewDllPrintException);
                message = String.Format(GetLocalizedString("TPViewDllPrintException"), exception.FileName, exception.Message);
            }
            else if (e.Value is Cortado.CloudPrinting.MacCorePrintingPrintException)
            {
                Cortado.CloudPrinting.MacCorePrintingPrintException exception = (e.Value as Cortado.CloudPrinting.MacCorePrintingPrintException);
                message = String.Format(GetLocalizedString("MacCorePrintingPrintException"), exception.FileName, exception.Message);
            }
            else if (e.Value is Cortado.CloudPrinting.ServerPrintException)
            {
                Cortado.CloudPrinting.ServerPrintException exception = (e.Value as Cortado.CloudPrinting.ServerPrintException);
                message = String.Format(GetLocalizedString("ServerPrintException"), exception.FileName, exception.Message);
            }

            // Decides whether to pop up the message. Example: first error with LastErrorString
            // empty, so it is shown. The same text arrives again, so it is not shown and
            // LastErrorShown becomes false, which turns the icon to the warning state. Different
            // text is shown. Errors that open settings are shown even when the text repeats.
            if (logErrorTimeBased && (String.IsNullOrEmpty(Logic.LastErrorString) || (!String.IsNullOrEmpty(Logic.LastErrorString) && (!String.Equals(Logic.LastErrorString, message, StringComparison.OrdinalIgnoreCase) || showSettingsForm))))
            {
                ShowMessage(message, clicked);
                Logic.LastErrorShown = true;
            }
            else
            {
                Logic.LastErrorShown = false;
            }

            // Stored after the comparison so that the next exception is compared against this one.
            Logic.LastErrorString = message;

            // Must follow the LastErrorShown update, because the icon and tooltip are derived from
            // that flag.
            UpdateAppStatus();

            // The status is refreshed first, so the icon and tooltip are already current when
            // settings come forward.
            if (showSettingsForm)
            {
                ShowSettingsForm();
            }
        }
        #endregion

        #region Message
        /// <summary>
        /// Blocks until the user closes the alert. A null or empty message is only logged and no
        /// alert appears.
        /// </summary>
        public static void ShowModalMessage(MessageType type, String message)
        {
            logger.Trace("ShowModalMessage...");

            if (String.IsNullOrEmpty(message))
            {
                logger.Error("Argument 'message' is null or empty.");
                return;
            }

            logger.Info("Message type: '{0}'", type);
            logger.Info("Message: '{0}'", message);

            NSAlert nsAlert = new NSAlert();
            nsAlert.MessageText = message;
            nsAlert.InformativeText = AppDelegate.ProductName;

            // Only MessageType.Error gets the critical style; every other type is shown as
            // informational.
            if (type == MessageType.Error)
                nsAlert.AlertStyle = NSAlertStyle.Critical;
            else
                nsAlert.AlertStyle = NSAlertStyle.Informational;

            nsAlert.RunModal();
        }

        /// <summary>
        /// A null exception is silently ignored; otherwise only its Message is shown, not its type
        /// or inner exception.
        /// </summary>
        public static void ShowModalError(Exception exception)
        {
            logger.Trace("ShowModalError...");

            if (exception == null)
                return;

            ShowModalMessage(MessageType.Error, exception.Message);
        }

        /// <summary>
        /// Non-modal counterpart of ShowModalMessage. It passes the optional click handler through
        /// to Message.Show, and empty text is logged and dropped.
        /// </summary>
        public void ShowMessage(String text, EventHandler clicked)
        {
            logger.Trace("ShowMessage...");

            if (String.IsNullOrEmpty(text))
            {
                logger.Error("Argument 'text' is null or empty.");
                return;
            }

            JalvaNia.Message.Show(AppDelegate.ProductName, text, clicked);
        }
        #endregion Message

        #region Progress
        /// <summary>
        /// Reacts to three kinds of event arguments and ignores all others.
        /// </summary>
        void controller_ProgressChanged(object sender, EventArgs e)
        {
            logger.Trace("controller_ProgressChanged...");

            if (e is UIController.AppStatusChangedEventArgs)
            {
                UpdateAppStatus();
                // The Start/Stop title is refreshed together with the icon, so the menu always
                // offers the action that fits the new status.
                updateStartStopButtonText();
            }
            else if (e is UIController.PrinterProgressQueueEventArgs)
            {
                UIController.PrinterProgressQueueEventArgs printerInfo = (e as UIController.PrinterProgressQueueEventArgs);
                // The queue count is only logged; it does not change the UI.
                String message = String.Format(GetLocalizedString("DocumentsForPrinterFormat"), printerInfo.Count, printerInfo.Printer);
                logger.Info(message);
            }
            else if (e is UIController.FileWasSentToPrinterEventArgs)
            {
                UIController.FileWasSentToPrinterEventArgs printerInfo = (e as UIController.FileWasSentToPrinterEventArgs);
                // The document name is passed through CleanFilename before formatting; the result
                // is both logged and shown as a notification.
                String message = String.Format(GetLocalizedString("FileWasSentToPrinter"), Cortado.StringUtils.CleanFilename(printerInfo.Document), printerInfo.Printer);
                logger.Info(message);
                ShowMessage(message, null);
            }
        }

        /// <summary>
        /// Groups the statuses into three texts. INACTIVE maps to inactive; PRINTSERVICE and WAIT
        /// map to processing; the other listed statuses map to active; any unlisted value maps to
        /// unknown.
        /// </summary>
        private String GetAppStatusText(AppStatus appStatus)
        {
            logger.Trace("GetAppStatusText...");
            logger.Info("App status: '{0}'", appStatus);

            String appStatusText = String.Empty;
            switch (appStatus)
            {
                case AppStatus.AUTHENTICATE:
                    appStatusText = GetLocalizedString("AppStatusActive");
                    break;
                case AppStatus.REFRESH:
                    appStatusText = GetLocalizedString("AppStatusActive");
                    break;
                case AppStatus.RETRIEVAL_DEFAULT_PRINTER_SETTINGS:
                    appStatusText = GetLocalizedString("AppStatusActive");
                    break;
                case AppStatus.INACTIVE:
                    appStatusText = GetLocalizedString("AppStatusInactive");
                    break;
                case AppStatus.PRINTSERVICE:
                    appStatusText = GetLocalizedString("AppStatusProcessPrintJob");
                    break;
                case AppStatus.WAIT:
                    appStatusText = GetLocalizedString("AppStatusProcessPrintJob");
                    break;
                case AppStatus.DELETE_FILE:
                    appStatusText = GetLocalizedString("AppStatusActive");
                    break;
                case AppStatus.QUERY:
                    appStatusText = GetLocalizedString("AppStatusActive");
                    break;
                case AppStatus.OTHER_SERVER_TASKS:
                    appStatusText = GetLocalizedString("AppStatusActive");
                    break;
                default:
                    appStatusText = GetLocalizedString("AppStatusUnknown");
                    break;
            }

            // Adds the error-occurred text when an error is recorded but not yet shown. For
            // example, REFRESH gives the active text, a space, then that suffix.
            if (!String.IsNullOrEmpty(Logic.LastErrorString) && !Logic.LastErrorShown)
            {
                appStatusText = String.Format("{0} {1}", appStatusText, GetLocalizedString("ErrorOccurred"));
            }

            logger.Info("App status text: '{0}'", appStatusText);

            return appStatusText;
        }

        /// <summary>
        /// Writes statusItem and the message menu items, so calling it before
        /// createSystemStatusBarIcon would throw NullReferenceException.
        /// </summary>
        void UpdateAppStatus()
        {
            logger.Trace("UpdateAppStatus...");

            statusItem.ToolTip = String.Format("{0} - {1}", AppDelegate.ProductName, GetAppStatusText(Logic.AppStatus));

            // An unseen error overrides every status icon. It uses the same condition as
            // GetAppStatusText, so the tooltip suffix and the warning icon always agree.
            if (!String.IsNullOrEmpty(Logic.LastErrorString) && !Logic.LastErrorShown)
            {
                // Error
                statusItem.Image = GetImageFromResource(errorIconName);
                statusItem.AlternateImage = GetImageFromResource(selectedErrorIconName);
                miMessage.Hidden = false;
                miMessageSeparator.Hidden = false;
            }
            else
            {
                if (Logic.AppStatus == AppStatus.INACTIVE)
                {
                    // Inactive
                    statusItem.Image = GetImageFromResource(stoppedIconName);
                    statusItem.AlternateImage = GetImageFromResource(selectedStoppedIconName);
                }
                else if (Logic.AppStatus == AppStatus.PRINTSERVICE || Logic.AppStatus == AppStatus.WAIT)
                {
                    // Processing
                    statusItem.Image = GetImageFromResource(processingIconName);
                    statusItem.AlternateImage = GetImageFromResource(selectedProcessingIconName);
                }
                else
                {
                    // Active
                    statusItem.Image = GetImageFromResource(activeIconName);
                    statusItem.AlternateImage = GetImageFromResource(selectedActiveIconName);
                }

                // The message item and its separator are visible only while an unseen error
                // exists.
                miMessage.Hidden = true;
                miMessageSeparator.Hidden = true;
            }
        }
        #endregion Progress

        #region Operation
        /// <summary>
        /// Toggles the controller: INACTIVE starts it and any other status stops it. The menu title
        /// is updated later, when the controller reports the status change.
        /// </summary>
        private void startStopController()
        {
            logger.Trace("startStopController...");

            Cortado.CloudPrinting.Logic.Controller.ShouldRestart = false;

            if (Logic.AppStatus == AppStatus.INACTIVE)
            {
                Cortado.CloudPrinting.Logic.Controller.Start();
            }
            else
            {
                Cortado.CloudPrinting.Logic.Controller.Stop();
            }
        }

        /// <summary>
        /// The title names the action a click will take, so it reads Start only while the status is
        /// INACTIVE.
        /// </summary>
        private void updateStartStopButtonText()
        {
            logger.Trace("updateStartStopButtonText...");

            if (Logic.AppStatus == AppStatus.INACTIVE)
            {
                miStartStop.Title = GetLocalizedString("StartMenuItem");
            }
            else
            {
                miStartStop.Title = GetLocalizedString("StopMenuItem");
            }
        }
        #endregion Operation

        #region Appdelegate
        /// <summary>
        /// The menu and status item are created before the controller starts, so status events
        /// raised during startup find statusItem assigned.
        /// </summary>
        public override void FinishedLaunching(NSObject notification)
        {
            logger.Trace("FinishedLaunching...");

            createSystemStatusBarIcon();

            Cortado.CloudPrinting.Logic.Controller.Start();
        }

        /// <summary>
        /// Builds the menu in a fixed order. The message item and its separator come first and
        /// start hidden; UpdateAppStatus reveals them when an unseen error exists.
        /// </summary>
        private void createSystemStatusBarIcon()
        {
            logger.Trace("createSystemStatusBarIcon...");

            notifyMenu = new NSMenu();

            // Message
            miMessage = new NSMenuItem(GetLocalizedString("MessageMenuItem"));
            miMessage.Target = this;
            // Each Action selector must match the Export name of its handler method below; Target
            // is this delegate.
            miMessage.Action = new Selector("miMessageClicked:");
            miMessage.Hidden = true;
            notifyMenu.AddItem(miMessage);

            // Message Separator
            miMessageSeparator = NSMenuItem.SeparatorItem;
            miMessageSeparator.Hidden = true;
            notifyMenu.AddItem(miMessageSeparator);

            // Settings
            miSettings = new NSMenuItem(GetLocalizedString("SettingsMenuItem"));
            miSettings.Target = this;
            miSettings.Action = new Selector("miSettingsClicked:");
            notifyMenu.AddItem(miSettings);
            notifyMenu.AddItem(NSMenuItem.SeparatorItem);

            // Start / Stop
            miStartStop = new NSMenuItem(GetLocalizedString("StartMenuItem"));
            miStartStop.Target = this;
            miStartStop.Action = new Selector("miStartStopClicked:");
            notifyMenu.AddItem(miStartStop);
            notifyMenu.AddItem(NSMenuItem.SeparatorItem);

            // Refresh
            miRefreshNow = new NSMenuItem(GetLocalizedString("RefreshNowMenuItem"));
            miRefreshNow.Target = this;
            miRefreshNow.Action = new Selector("miRefreshNowClicked:");
            notifyMenu.AddItem(miRefreshNow);
            notifyMenu.AddItem(NSMenuItem.SeparatorItem);

            // Check for update
            miCheckForUpdate = new NSMenuItem(GetLocalizedString("CheckForUpdateMenuItem"));
            miCheckForUpdate.Target = this;
            miCheckForUpdate.Action = new Selector("miCheckForUpdateClicked:");
            notifyMenu.AddItem(miCheckForUpdate);
            notifyMenu.AddItem(NSMenuItem.SeparatorItem);

            // Exit
            miExit = new NSMenuItem(GetLocalizedString("ExitMenuItem"));
            miExit.Target = this;
            miExit.Action = new Selector("miExitClicked:");
            notifyMenu.AddItem(miExit);

            // Creates a status item 32 points wide in the system menu bar and attaches the menu
            // built above.
            statusItem = NSStatusBar.SystemStatusBar.CreateStatusItem(32f);
            statusItem.Menu = notifyMenu;
            // Starts with the active icons until the first UpdateAppStatus call replaces them.
            statusItem.Image = GetImageFromResource(activeIconName);
            statusItem.AlternateImage = GetImageFromResource(selectedActiveIconName);
            // Highlight mode shows the item as highlighted while its menu is open, which is when
            // AlternateImage is displayed.
            statusItem.HighlightMode = true;
        }

        [Export("miMessageClicked:")]
        private void miMessageClicked(NSObject sender)
        {
            logger.Trace("miMessageClicked...");

            // Does nothing unless an error is recorded and unseen. Otherwise it shows the error,
            // marks it as seen, and refreshes, which hides this menu item again and restores the
            // status icon.
            if (!String.IsNullOrEmpty(Logic.LastErrorString) && !Logic.LastErrorShown)
            {
                ShowMessage(Logic.LastErrorString, null);
                Logic.LastErrorShown = true;
                UpdateAppStatus();
            }
        }

        /// <summary>
        /// Looks the image up by name in the app's resources. An unknown name can produce a null
        /// image; a null or empty name throws.
        /// </summary>
        public NSImage GetImageFromResource(String imageResourceName)
        {
            logger.Trace("GetImageFromResource...");

            if (String.IsNullOrEmpty(imageResourceName))
                throw new ArgumentNullException("imageResourceName");

            NSImage image = NSImage.ImageNamed(imageResourceName);

            return image;
        }

        [Export("miStartStopClicked:")]
        private void miStartStopClicked(NSObject sender)
        {
            logger.Trace("miStartStopClicked...");

            startStopController();
        }

        [Export("miRefreshNowClicked:")]
        private void miRefreshNowClicked(NSObject sender)
        {
            logger.Trace("miRefreshNowClicked...");

            Cortado.CloudPrinting.Logic.Controller.RefreshNow();
        }

        [Export("miExitClicked:")]
        private void miExitClicked(NSObject sender)
        {
            logger.Trace("miExitClicked...");

            // The controller is stopped before the process exits, with exit code 0.
            Cortado.CloudPrinting.Logic.Controller.Stop();

            Environment.Exit(0);
        }

        [Export("miSettingsClicked:")]
        private void miSettingsClicked(NSObject sender)
        {
            logger.Trace("miSettingsClicked...");

            ShowSettingsForm();
        }

        [Export("miCheckForUpdateClicked:")]
        private void miCheckForUpdateClicked(NSObject sender)
        {
            logger.Trace("miCheckForUpdateClicked...");

            ShowUpdateForm();
        }

        /// <summary>
        /// Attached as the click handler for not-configured notifications, so clicking one leads to
        /// the settings window.
        /// </summary>
        private void notConfiguredMessageClicked(object sender, EventArgs e)
        {
            logger.Trace("notConfiguredMessageClicked...");

            ShowSettingsForm();
        }

        /// <summary>
        /// Creates the controller once and reuses it afterwards. The app is activated first so the
        /// window comes to the front even when another app has focus.
        /// </summary>
        public void ShowSettingsForm()
        {
            logger.Trace("ShowSettingsForm...");

            if (SettingsWindowController == null)
                SettingsWindowController = new SettingsWindowController();

            NSApplication.SharedApplication.ActivateIgnoringOtherApps(true);
            SettingsWindowController.Window.MakeKeyAndOrderFront(this);
        }

        /// <summary>
        /// Follows the same lazy-create-and-activate pattern as ShowSettingsForm, for the update
        /// window.
        /// </summary>
        public void ShowUpdateForm()
        {
            logger.Trace("ShowUpdateForm...");

            if (UpdateWindowController == null)
                UpdateWindowController = new UpdateWindowController();

            NSApplication.SharedApplication.ActivateIgnoringOtherApps(true);
            UpdateWindowController.Window.MakeKeyAndOrderFront(this);
        }
        #endregion Appdelegate

        private void ReleaseDesignerOutlets()
        {
        }
    }
}
