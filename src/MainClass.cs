using System;
using System.IO;
using System.Web;
using MonoMac.Foundation;
using MonoMac.AppKit;
using System.Reflection;
using System.Diagnostics;
using MonoMac.ObjCRuntime;
using Cortado.CloudPrinting;
using JalvaNia;

namespace JalvaNia
{
	class MainClass
	{
		#region Internal Fields

		/// <summary>
		/// Name of the distributed notification a second start posts; the running copy must listen
		/// for exactly this string.
		/// </summary>
		internal const string AlreadyRunningMessageName = "3edaabaf-3ce3-4339-8471-b010d6dcba9c";

		#endregion

		#region Private Fields

		private static DalroTo.Common.BaseLogger logger = new DalroTo.Common.BaseLogger ("JalvaNia", "MainClass");

		#endregion

		#region Private Methods

		/// <summary>
		/// Order matters: install check runs before any controller is made, so a copy started from
		/// the disk image never reaches the single-instance check or the main loop.
		/// </summary>
		static void Main (string[] args)
		{
			logger.Trace ("Main...");
			
			try {
                Logic.LogProgramInfo();

                // start the application
                NSApplication.Init ();

                // check if app is started from disk image
				if (InstallAppIfNeeded ()) {
					// app is started from disk image (installed and started again)
					logger.Info ("End program.");
					// Exit at once after starting the installed copy so the disk image copy no
					// longer holds the volume that the new copy will unmount.
					Environment.Exit (0);
					return;
				}

                // reset application status
                Logic.AppStatus = AppStatus.NONE;
			    
                // create controller
                Logic.Controller = new UIController();

                #region check commandline

                // check commandline
                try {

                    // check
                    Logic.ProcessArgs(args); 
                } 
                catch (FileNotFoundException exc) { // start patch but file not already exists
                    logger.Error(exc);
                    // Rethrown with a localized message so the catch at the end shows it to the
                    // user.
                    throw new FileNotFoundException (string.Format (AppDelegate.GetLocalizedString ("FileNotFound"), exc.FileName));
                }
                catch (ValueEmptyForPatchKeyException exc) { // start patch but value of value is empty
                    logger.Error(exc);
                    throw new ValueEmptyForPatchKeyException (string.Format (AppDelegate.GetLocalizedString ("ValueEmptyForPatchKey"), exc.PatchKeyName, exc.SetupFilePath));
                }
                catch (ValueForCmdLineArgMissingException exc) { // key is existing but value not
                    logger.Error(exc);
                    throw new ValueForCmdLineArgMissingException (string.Format (AppDelegate.GetLocalizedString ("ValueForCmdLineArgMissing"), exc.ArgName), exc.ArgName);
                }
			    
                #endregion
			    
                #region check if process already exists

                // check if app is already started
                if (IsProcessAlreadyRunning (Process.GetCurrentProcess ().ProcessName)) {
			        
                    // post notification to let old app instance know that there are new arguments
                    NSNotificationCenter notificationCenter = NSDistributedNotificationCenter.DefaultCenter as NSNotificationCenter;
			        
                    // check
                    if (notificationCenter == null) {
                        logger.Error ("Default distributed notification center is null.");
                    } 
                    else {
                        logger.Info ("Post already running notification.");
                        // Running copy receives this and handles the new arguments; this process
                        // exits without starting its own main loop.
                        notificationCenter.PostNotificationName (AlreadyRunningMessageName, null);
                    }
			        
                    // end app here
                    logger.Info ("End program.");
                    Environment.Exit (0);
                    return;		        
                }
			    
                #endregion

                // start custom app
                NSApplication.Main (args);
			} 
			catch (Exception exc) {
				// Every failure ends here; the error is shown in a modal dialog instead of
				// crashing.
				logger.Error (exc);
				AppDelegate.ShowModalError (exc);
			}
		}

        #region private static bool InstallAppIfNeeded()
        /// <summary>
        /// Returns true only when this copy ran from the disk image and launched the installed
        /// copy; the caller must then exit. With "/Install" on the command line it instead ejects
        /// the image and enables launch at login, then returns false so startup continues.
        /// </summary>
        static bool InstallAppIfNeeded()
        {
			logger.Trace ("InstallAppIfNeeded...");

			// get assembly file path
			string assemblyFilePath = Assembly.GetEntryAssembly ().Location;
			logger.Info ("Assembly location: '{0}'", assemblyFilePath);			

			// get executable file sub path
			string executableFileSubPath = string.Format ("/Contents/MacOS/{0}", Assembly.GetEntryAssembly ().GetName ().Name);			

            // get unmount arguments
            string[] unmountArguments = new string[]{"unmount", "/Volumes/DalroTo Cloud Printer Connector", "-force"};

			// get applications directory path
			string applicationsDirectoryPath = Path.Combine (Environment.GetFolderPath (Environment.SpecialFolder.Personal), "Applications/");

			// get current process name
			string processName = Process.GetCurrentProcess ().ProcessName;

			logger.Info ("Search for '{0}' in assembly location.", "/Volumes/DalroTo Cloud Printer Connector");
				
			// check if application is started from disk image
			if (!string.IsNullOrEmpty (assemblyFilePath) && assemblyFilePath.StartsWith ("/Volumes/DalroTo Cloud Printer Connector", StringComparison.OrdinalIgnoreCase)) {
				logger.Info ("App was started from disk image.");

                int i;
				NSError error;

                // get index of ".app" in assembly file path
                logger.Info ("Search for '{0}' in assembly location.", ".app");
                // First ".app" is taken, so a ".app" earlier in the volume path would cut the
                // bundle path short.
                i = assemblyFilePath.IndexOf(".app", StringComparison.OrdinalIgnoreCase);
                logger.Info ("Index: {0}", i);
                
                // check
                if (i == -1) {
                    throw new Exception(string.Format ("App extension '{0}' not found in assembly location '{1}'.", ".app", assemblyFilePath));
                }

				// extract app path from assembly file path
				logger.Info ("Extract app path from assembly location.");
				// Keeps the path up to and including ".app", e.g.
				// "/Volumes/X/Foo.app/Contents/MacOS/Foo.exe" gives "/Volumes/X/Foo.app".
				string appPath = assemblyFilePath.Substring (0, i + ".app".Length);
				logger.Info ("App path: '{0}'", appPath);
				
				// search for last "/"
				logger.Info ("Search for last '{0}' in app path.", "/");
				i = appPath.LastIndexOf ("/");
				logger.Info ("Index: {0}", i);
				
				// check
				if (i == -1) {
					throw new Exception (string.Format ("'{0}' not found in app path '{1}'.", "/", appPath));
				}
				
				logger.Info ("Extract app name from app path.");
				// Bundle folder name only, e.g. "Foo.app".
				string appName = appPath.Substring (i + "/".Length);
				logger.Info ("App name: '{0}'", appName);

				// check if application directory exists
				logger.Info ("Check if directory '{0}' exists.", applicationsDirectoryPath);
                // Target is the Applications folder inside the user's home, not the system one,
                // and is created with intermediate folders if absent.
                if (!NSFileManager.DefaultManager.FileExists (applicationsDirectoryPath)) 
                {
					NSDictionary attrs = null;
					// create 
					logger.Info ("Create directory '{0}'.", applicationsDirectoryPath);

					// check 
					if (!NSFileManager.DefaultManager.CreateDirectory (applicationsDirectoryPath, true, attrs, out error)) {
						throw new Exception (string.Format ("Failed to create directory '{0}': {1}", applicationsDirectoryPath, error.LocalizedDescription));
					}
				}
				else {
					logger.Info ("Directory '{0}' exists.", applicationsDirectoryPath);
				}

                // get application file path
				string applicationFilePath = string.Format ("{0}{1}", applicationsDirectoryPath, appName);
				logger.Info ("Check if file '{0}' exists.", applicationFilePath);				
				
				// if file already exists, kill the running processes and remove it
				if (NSFileManager.DefaultManager.FileExists (applicationFilePath)) {
					logger.Info ("File '{0}' exists.", applicationFilePath);
					
					// try to kill processes
					KillAllProcessesExceptMe (processName);

					// delete directory
					logger.Info ("Delete file '{0}'.", applicationFilePath);

					// check 
					if (!NSFileManager.DefaultManager.Remove (applicationFilePath, out error)) {
						throw new Exception (string.Format ("Failed to remove file '{0}': {1}", applicationFilePath, error.LocalizedDescription));
					}
				}
				else {
					logger.Info ("File '{0}' not found.", applicationFilePath);
				}

                // copy content of application folder to installation directory
				logger.Info ("Copy app from '{0}' to application folder '{1}'.", appPath, applicationFilePath);
				
				// check 
				if (!NSFileManager.DefaultManager.Copy (appPath, applicationFilePath, out error)) {
					throw new Exception (string.Format ("Failed to copy file from '{0}' to '{1}': {2}", appPath, applicationFilePath, error.LocalizedDescription));
				}

                // start app 
				applicationFilePath = string.Format ("{0}{1}", applicationFilePath, executableFileSubPath);
				// Marks the new process so it takes the eject and login-item branch below.
				var args = "/Install";
				logger.Info ("Start app '{0}' with arguments '{1}'.", applicationFilePath, args);
				Process.Start (applicationFilePath, args);

				return true;
			}
			// No, app was not started from disk image
			else {
				logger.Info ("App was not started from disk image. No need to install app.");
		
				// get command line
				var commandLine = Environment.CommandLine;
				
				// check if command line is null or empty
				if (String.IsNullOrEmpty(commandLine))
				{
					logger.Info("Commandline is null or empty.");
					return false;
				}
				else {
					logger.Info("Commandline: '{0}'", commandLine);
				}
				
				// check if command line contains "/Install"
				if (commandLine.ToUpper().Contains("/Install".ToUpper()))
                {
                    // eject mounted volumes
					logger.Info ("Get mounted volumes.");
					NSUrl[] volumes = NSFileManager.DefaultManager.GetMountedVolumes (null, NSVolumeEnumerationOptions.SkipHiddenVolumes);
					
					// check if no mounted volumes exists
					if (volumes == null || volumes.Length == 0) {
						logger.Info ("No mounted volumes.");
						return false;
					}
					
					foreach (var volume in volumes) {
						// Volume URLs percent-encode spaces, so decoding is needed before
						// comparing with the volume name.
						var volumeFilePath = HttpUtility.UrlDecode (volume.AbsoluteString);
						logger.Info ("Volume: '{0}'", volumeFilePath);
						
						// check if volume is application volume
						if (volumeFilePath.ToUpper().Contains("/Volumes/DalroTo Cloud Printer Connector".ToUpper ())){
							logger.Info ("Unmount volume '{0}' with app '{1}' and arguments '{2}'.", volumeFilePath, "/usr/bin/hdiutil", string.Join (" ", unmountArguments));
							
							// create task to run unmount command
							logger.Info ("Create task.");
							using (var task = new NSTask ()) {
								
								// create pipe to read output and error
								logger.Info ("Create pipe.");
								using (var pipe = new NSPipe ()) {
								
									// configure task
									logger.Info ("Configure task.");
									task.LaunchPath = "/usr/bin/hdiutil";
									task.Arguments = unmountArguments;
									// Only standard error is captured, to log why unmount failed.
									task.StandardError = pipe;
									
									// start task
									logger.Info ("Launch task.");
	                                task.Launch ();

	                                // wait until process exits
	                                logger.Info ("Wait until task exit.");
	                                // Unmount must finish before its output is read and before
	                                // login is enabled.
	                                task.WaitUntilExit ();

                                    // read error output for debugging purposes
                                    logger.Info ("Get read file handle from pipe.");
	                                using (var fileHandle = pipe.ReadHandle) {
	                                
	                                    logger.Info ("Read data to end of file.");
	                                    using (var data = fileHandle.ReadDataToEndOfFile()) {
	                                    
	                                        logger.Info ("Create string from data.");
	                                        using (NSString message = NSString.FromData (data, NSStringEncoding.UTF8)) {
	                                        
	                                            // write message to debug output
	                                            logger.Info ("Standard error output: {0}", message);	  	                                      
	                                        }
	                                    }
	                                }
                                }
							}


							// we have found the right volume
							break;
						}
					}

					// start app at login
					LSSharedFileList.SetLoginItemEnabled (true);
				}
			}
			
			return false;
		}
		#endregion

		#region KillAllProcessesExceptMe
		/// <summary>
		/// Kills all processes except me.
		/// </summary>
		/// <param name="processName">Process name.</param>
		private static void KillAllProcessesExceptMe (string processName) {
			logger.Trace ("KillAllProcessesExceptMe...");
			
			// check
			if (string.IsNullOrEmpty (processName)) {
				throw new ArgumentNullException ("processName");
			}
			
			// get all process by name
			logger.Info ("Get all processes with name '{0}'.", processName);
			// Matching by name includes this process, so it is skipped by id below.
			var processes = Process.GetProcessesByName (processName);		
			
			// check if no processes found
			if (processes == null || processes.Length == 0) {
				logger.Info ("No process '{0}' found.", processName);				
				return;
			}
			// processes found
			else {
				logger.Info ("{0} process(es) found.", processes.Length);
			}
			
			// get current process
			var currentProcess = Process.GetCurrentProcess ();
			
			// kill all processes except of myself
			foreach (var process in processes) {
				if (process.Id != currentProcess.Id) {
					logger.Info ("Kill process '{0}'.", process.Id);
					process.Kill ();
				}
			}
		}
		#endregion

		#region private static bool IsProcessAlreadyRunning (string processName)

		private static bool IsProcessAlreadyRunning (string processName)
		{
			logger.Trace ("IsProcessAlreadyRunning...");

			if (string.IsNullOrEmpty (processName)) {
				throw new ArgumentNullException ("processName");
			}

			logger.Info ("Get all processes with name '{0}'.", processName);
			// Result always includes this process, so an empty list means the lookup failed and is
			// treated as an error.
			Process[] processes = Process.GetProcessesByName (processName);

			if (processes == null || processes.Length == 0) {
				string exceptionString = string.Format ("Process '{0}' not found.", processName);
				throw new Exception (exceptionString);
			} else {
				logger.Info ("{0} process(es) found.", processes.Length);
			}

			// Any second process with the same name counts as an earlier instance, including one
			// started at the same moment.
			if (processes.Length > 1) {
				logger.Info ("More then one process found. So the process is already running.");
				return true;
			} else {
				logger.Info ("Only one process found. So the process is not already running.");
				return false;
			}
		}
        
        #endregion

        #endregion
    }
}
