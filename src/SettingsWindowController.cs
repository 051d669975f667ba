/*
 * Drives the settings window loaded from the SettingsWindow nib, where the user enters a user name
 * and password and sees the first configured printer. Initialize fills the labels with localized
 * strings, copies the current credentials from Logic.Controller.MainConfiguration and focuses the
 * first empty field. The text field actions close the window only when both fields are filled.
 * Save, run by SettingsWindowDelegate as the window closes, writes changed values back, saves the
 * file and resets the controller when needed.
 */
using System;
using Cortado.CloudPrinting;
using DalroTo.Common;
using MonoMac.AppKit;
using MonoMac.Foundation;
using MonoMac.CoreText;

namespace JalvaNia
{
	[Register("SettingsWindowController")]
	public class SettingsWindowController : NSWindowController
	{
		private SettingsWindowDelegate settingsWindowDelegate = null;

		private static BaseLogger logger = new BaseLogger("JalvaNia", "SettingsWindowController");

		/// <summary>
		/// Typed view of base.Window; reading it loads the nib window if it is not loaded yet.
		/// </summary>
		public new SettingsWindow Window {
			get { return (SettingsWindow)base.Window; }
		}

		// Called when created from unmanaged code
		public SettingsWindowController (IntPtr handle) : base (handle)
		{
			logger.Trace("SettingsWindowController...");
			Initialize ();
		}
		
		// Called when created directly from a XIB file
		[Export("initWithCoder:")]
		public SettingsWindowController (NSCoder coder) : base (coder)
		{
			logger.Trace("SettingsWindowController...");
			Initialize ();
		}
		
		// Call to load from the XIB/NIB file
		public SettingsWindowController () : base ("SettingsWindow")
		{
			logger.Trace("SettingsWindowController...");
			Initialize ();
		}

		/// <summary>
		/// The delegate is created before the Window getter below, because that getter can load the
		/// nib and call WindowDidLoad, which assigns this delegate to the window.
		/// </summary>
		void Initialize ()
		{
			logger.Trace("Initialize...");


			settingsWindowDelegate = new SettingsWindowDelegate();
			
			// The handle and coder constructors load no window, so there is nothing to fill.
			if (Window == null) {
				return;
			}
			Window.Title = AppDelegate.GetLocalizedString("SettingsWindowTitle");

			logoImageView.Image = NSImage.ImageNamed("DalroToLogo");
			infoLabel.StringValue = AppDelegate.GetLocalizedString("SettingsInfoLabel");
			
			userNameLabel.StringValue = AppDelegate.GetLocalizedString("UserNameLabel");

			userPasswordLabel.StringValue = AppDelegate.GetLocalizedString("UserPasswordLabel");

			printerHeaderInfoLabel.StringValue = AppDelegate.GetLocalizedString("PrinterInfoHeaderLabel");
			printerFooterInfoLabel.StringValue = AppDelegate.GetLocalizedString("PrinterInfoFooterLabel");
			forgotPasswordButton.Title = AppDelegate.GetLocalizedString("ForgotPasswordButton");
			copyrightLabel.StringValue = string.Format(AppDelegate.GetLocalizedString("CopyrightLabel"), Logic.GetVersion());
			
			userNameTextField.StringValue = Logic.Controller.MainConfiguration.UserName;
			userPasswordTextField.StringValue = Logic.Controller.MainConfiguration.Password;
			// Only DefaultPrinterNotFoundException is caught, and its message is shown in place of
			// a printer name; any other exception leaves Initialize.
			try {
				CloudPrinter defaultPrinter = Logic.Controller.MainConfiguration.GetFirstPrinter();
				printerNameLabel.StringValue = defaultPrinter.Name;
			} catch (DefaultPrinterNotFoundException ex) {
				logger.Error(ex);
				printerNameLabel.StringValue = ex.Message;
			}
			
			// Focus goes to the first empty field. The user name is judged after trimming and the
			// password as typed, the same rules IsUserNameEmpty and IsUserPasswordEmpty use.
			if (string.IsNullOrEmpty(userNameTextField.StringValue.Trim())) {
				Window.MakeFirstResponder(userNameTextField);
			} else if (string.IsNullOrEmpty(userPasswordTextField.StringValue)) {
				Window.MakeFirstResponder(userPasswordTextField);
			}
		}

		public override void WindowDidLoad() {
			logger.Trace("WindowDidLoad...");
			
			Window.Delegate = settingsWindowDelegate;
			
			base.WindowDidLoad();
		}
		#region Actions

		[Action("userNameTextFieldSelectorAction:")]
		void userNameTextFieldSelectorAction(NSObject sender) 
		{
			logger.Trace("userNameTextFieldSelectorAction...");

			closeIfPossible();
		}

		[Action("forgotPasswordClicked:")]
		void forgotPasswordClicked(NSObject sender)
		{
			logger.Trace("forgotPasswordClicked...");

			try {
				System.Diagnostics.Process.Start("https://portal.example/?action=password-request&app=cloudprinterapp");
			} catch (Exception e) {
				logger.Error(e);
			}
		}

		[Action("userPasswordTextFieldSelectorAction:")]
		void userPasswordTextFieldSelectorAction(NSObject sender) 
		{
			logger.Trace("userPasswordTextFieldSelectorAction...");

			closeIfPossible();
		}
		#endregion

		/// <summary>
		/// Shared by both text field actions: focus moves to the first empty field, and the window
		/// closes only when both are filled, which makes the window delegate call Save.
		/// </summary>
		void closeIfPossible()
		{
			logger.Trace("closeIfPossible...");

			if (IsUserNameEmpty()) {
				Window.MakeFirstResponder(userNameTextField);
			} else if (IsUserPasswordEmpty()) {
				Window.MakeFirstResponder(userPasswordTextField);
			} else {
				Close();
			}
		}

		/// <summary>
		/// The user name is stored trimmed and the password as typed. The file is written only when
		/// a value changed, but Logic.Controller.Reset also runs when either field is empty, even
		/// if nothing changed.
		/// </summary>
		public void Save()
		{
			logger.Trace("Save...");
			
			var userNameChanged = IsUserNameChanged();

			if (userNameChanged) {
				Logic.Controller.MainConfiguration.UserName = userNameTextField.StringValue.Trim();
			}
			var userPasswordChanged = IsUserPasswordChanged();

			if (userPasswordChanged) {
				Logic.Controller.MainConfiguration.Password = userPasswordTextField.StringValue;
			}

			logger.Info("Username: '{0}'", Logic.Controller.MainConfiguration.UserName);
			if (userNameChanged || userPasswordChanged) {
				Logic.Controller.MainConfiguration.SaveToFile();
			}
			if (IsUserNameEmpty() || IsUserPasswordEmpty() || userNameChanged || userPasswordChanged) {
				Logic.Controller.Reset();
			}
		}

		public bool IsUserNameChanged()
		{
			logger.Trace("IsUserNameChanged...");

			// Compares against the trimmed field, so a stored abc and a typed "abc  " count as
			// unchanged. string.Equals treats null and empty as different, so a null stored name
			// with an empty field reports a change.
			var ret = !string.Equals(Logic.Controller.MainConfiguration.UserName, userNameTextField.StringValue.Trim());

			logger.Info("Username changed: {0}", ret);

			return ret;
		}

		public bool IsUserNameEmpty()
		{
			logger.Trace("IsUserNameEmpty...");

			var ret = string.IsNullOrEmpty(userNameTextField.StringValue.Trim());

			logger.Info("Username empty: {0}", ret);

			return ret;
		}

		public bool IsUserPasswordChanged()
		{
			logger.Trace("IsUserPasswordChanged...");

			// The password is compared untrimmed, so added spaces count as a change.
			var ret = !string.Equals(Logic.Controller.MainConfiguration.Password, userPasswordTextField.StringValue);

			logger.Info("User password changed: {0}", ret);

			return ret;
		}

		public bool IsUserPasswordEmpty()
		{
			logger.Trace("IsUserPasswordEmpty...");

			var ret = string.IsNullOrEmpty(userPasswordTextField.StringValue);

			logger.Info("User password empty: {0}", ret);

			return ret;
		}
		/// <summary>
		/// Disposes each outlet that is set and then nulls it, so a second call does nothing.
		/// </summary>
		private void ReleaseDesignerOutlets ()
		{
			if (copyrightLabel != null) {
				copyrightLabel.Dispose ();
				copyrightLabel = null;
			}

			if (logoImageView != null) {
				logoImageView.Dispose ();
				logoImageView = null;
			}
			if (forgotPasswordButton != null) {
				forgotPasswordButton.Dispose ();
				forgotPasswordButton = null;
			}
			if (printerHeaderInfoLabel != null) {
				printerHeaderInfoLabel.Dispose ();
				printerHeaderInfoLabel = null;
			}
			if (printerFooterInfoLabel != null) {
				printerFooterInfoLabel.Dispose ();
				printerFooterInfoLabel = null;
			}
			if (printerNameLabel != null) {
				printerNameLabel.Dispose ();
				printerNameLabel = null;
			}
			if (userPasswordTextField != null) {
				userPasswordTextField.Dispose ();
				userPasswordTextField = null;
			}
			if (infoLabel != null) {
				infoLabel.Dispose ();
				infoLabel = null;
			}
			if (userPasswordLabel != null) {
				userPasswordLabel.Dispose ();
				userPasswordLabel = null;
			}
			if (userNameLabel != null) {
				userNameLabel.Dispose ();
				userNameLabel = null;
			}
			if (userNameTextField != null) {
				userNameTextField.Dispose ();
				userNameTextField = null;
			}
		}
		#region Outlets

		/// <summary>
		/// Filled by the nib when the window loads.
		/// </summary>
		[Outlet]
		NSTextField copyrightLabel { get; set; }
			
		[Outlet]
		NSImageView logoImageView { get; set; }

		[Outlet]
		NSButton forgotPasswordButton { get; set; }

		[Outlet]
		NSTextField printerHeaderInfoLabel { get; set; }

		[Outlet]
		NSTextField printerFooterInfoLabel { get; set; }

		[Outlet]
		NSTextField printerNameLabel { get; set; }

		[Outlet]
		NSSecureTextField userPasswordTextField { get; set; }

		[Outlet]
		NSTextField infoLabel { get; set; }

		[Outlet]
		NSTextField userPasswordLabel { get; set; }

		[Outlet]
		NSTextField userNameLabel { get; set; }

		[Outlet]
		NSTextField userNameTextField { get; set; }
		#endregion
	}
}
