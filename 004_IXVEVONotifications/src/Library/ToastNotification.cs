/*
 * Launches the toast executable in the logged-on user's session and maintains the AUMID
 * registration it needs. Run first registers the AUMID with its icon and background colour. It
 * also points the COM activator's LocalServer32 at the executable with -ToastActivated. It then
 * starts the process through the impersonator and returns its exit code. RunUninstaller runs the
 * same path with -u and removes the AUMID keys afterwards.
 */
using log4net;
using Microsoft.Win32;
using Pinvoke;
using System;
using System.IO;
using System.Reflection;

namespace IXVEVO.Notifications.Library
{
    /// <summary>
    /// This class functions as a Dynamic Link Library (DLL) for
    /// displaying an Active Care notification,
    /// allowing for the applicatio to be sent and run as the user.
    /// </summary>
    public static class ToastNotification
    {
        /// <summary>
        /// Filled on first read of ApplicationPath and reused afterwards.
        /// </summary>
        private static string? _applicationPath = null;


        /// <summary>
        /// Gets the relevant <paramref name="ApplicationPath"/> 
        /// that contains the executable containing the information and specifications needed for 
        /// creating a Toast Notification.
        /// This can be found within the Resources sub-directory of the Executing assembly.
        /// </summary>
        public static string ApplicationPath
        {
            get
            {
                if (string.IsNullOrWhiteSpace(_applicationPath))
                {
                    string assemblyFolderPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location)!;
                    string resourceFileName = @"hpnotifications";
                    // The executable is expected in the same folder as this assembly, not in a
                    // subfolder.
                    _applicationPath = Path.Combine(assemblyFolderPath, resourceFileName + ".exe");
                }

                return _applicationPath;
            }
        }

        private static readonly ILog LOG = LogManager.GetLogger(typeof(ToastNotification));

        /// <summary>
        /// Runs the application specified by using SeCreateProcessUser, allowing for the creation 
        /// </summary>
        /// <param name="args"></param>
        /// <returns></returns>
        public static uint Run(string args)
        {

            string assemblyFolderPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location)!;
            string iconFilePath = Path.Combine(assemblyFolderPath, @"Resources\Images\favicon.ico");
            
            // No console window, no inherited console, and an environment block in UTF-16 form, as
            // the Win32 process-creation flags define.
            uint dwCreationFlags = (uint)
               (CreateProcessFlags.CREATE_NO_WINDOW
                | CreateProcessFlags.CREATE_UNICODE_ENVIRONMENT
                | CreateProcessFlags.DETACHED_PROCESS);

            // Registration happens before launch. A false result is only logged inside
            // SetAumidKeys, and the launch still proceeds.
            SetAumidKeys(Constants.AUMID, ApplicationPath, iconFilePath, "FFFFFFFF");

            using Impersonator imp = new();


            uint exitCode = imp.CreateProcessAsUser(ApplicationPath, args, dwCreationFlags);
            return exitCode;
        }

        /// <summary>
        /// Runs the application specified in uninstallation mode.
        /// </summary>
        /// <returns></returns>
        public static uint RunUninstaller()
        {
            try
            {
                return ToastNotification.Run("-u");
            }
            catch (Exception e)
            {
                LOG.Error("Error while running Notification uninstaller: " + e.Message);
                // The error is logged and rethrown, and the finally block still removes the keys.
                throw;
            }
            finally
            {
                // Keys are removed after the app has run with "-u", as Run sets them again.
                RemoveAumidKeys(Constants.AUMID);
            }
        }

        /// <summary>
        /// Writes IconUri and IconBackgroundColor under the HKLM AUMID key only when they are
        /// empty, or when ignoreIfValueExists is false. It then resolves an activator CLSID and
        /// registers it. After the argument checks, any failure returns false.
        /// </summary>
        public static bool SetAumidKeys(string aumid, string appPath, string iconUri = "", string iconBackgroundColor = "", bool ignoreIfValueExists = true)
        {
            if (string.IsNullOrWhiteSpace(aumid))
            {
                throw new ArgumentNullException("AUMID cannot be null.");
            }

            if (string.IsNullOrWhiteSpace(appPath))
            {
                throw new ArgumentNullException("Application path to toast application cannot be null.");
            }

            try
            {
                // Set AUMID keys
                using (RegistryKey hkey = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Classes\AppUserModelId\" + aumid, true)!)
                {
                    if (!string.IsNullOrWhiteSpace(iconUri))
                    {
                        object? value = hkey.GetValue("IconUri");
                        if (value == null || !ignoreIfValueExists)
                        {
                            hkey.SetValue("IconUri", iconUri);
                        }
                    }
                    if (!string.IsNullOrWhiteSpace(iconBackgroundColor))
                    {
                        object? value = hkey.GetValue("IconBackgroundColor");
                        if (value == null || !ignoreIfValueExists)
                        {
                            hkey.SetValue("IconBackgroundColor", iconBackgroundColor);
                        }
                    }
                }

                // Set custom activator
                string customActivatorGuid = String.Empty;
                // Lookup order is the merged HKCR view first, then the logged-on user's own
                // Classes key, then the fixed CLSID below.
                using (RegistryKey hkeyRoot = Registry.ClassesRoot.OpenSubKey(@"AppUserModelId\" + aumid, true)!)
                {
                    if (hkeyRoot != null)
                    {
                        customActivatorGuid = (string)hkeyRoot.GetValue("CustomActivator")!;
                    }
                }
                if (string.IsNullOrWhiteSpace(customActivatorGuid))
                {
                    using Impersonator.Registry.ImpersonatedRegistryKey impersonatedHKCU = Impersonator.Registry.OpenCurrentUser(true);
                    using RegistryKey hkeyUser = impersonatedHKCU.RegistryKey.OpenSubKey(@"SOFTWARE\Classes\AppUserModelId\" + aumid, true)!;
                    if (hkeyUser != null)
                    {
                        customActivatorGuid = (string)hkeyUser.GetValue("CustomActivator")!;
                    }
                }
                if (string.IsNullOrWhiteSpace(customActivatorGuid))
                {
                    var userSessionHelper = new UserSessionHelper();
                    customActivatorGuid = userSessionHelper.GetSid();
                    LOG.Info("GetSid: " + customActivatorGuid);

                    // When neither key names an activator, the fixed CLSID literal is used. The
                    // SID fetched just before only reaches the log.
                    customActivatorGuid = "{245d6fa2-67ab-4015-fd64-4b446e76d484}";
                }
                SetCustomActivator(customActivatorGuid, appPath);

                return true;
            }
            catch (Exception e)
            {
                LOG.Error("Error while setting AUMID registry values. " + e.Message + " " + e.StackTrace.Replace("\r\n", " "));
                return false;
            }
        }

        /// <summary>
        /// The user's CLSID registration takes precedence. When it is present and differs, it is
        /// updated and the HKLM copy is left alone.
        /// </summary>
        private static void SetCustomActivator(string customActivatorGuid, string appPath)
        {
            try
            {
                using (Impersonator.Registry.ImpersonatedRegistryKey impersonatedHKCU = Impersonator.Registry.OpenCurrentUser(true))
                using (RegistryKey hkeyUser = impersonatedHKCU.RegistryKey.OpenSubKey(@"SOFTWARE\Classes\CLSID\" + customActivatorGuid + "\\LocalServer32", true)!)
                {
                    if (hkeyUser != null)
                    {
                        string currentActivatorPath = (string)hkeyUser.GetValue(string.Empty)!;
                        // Example: appPath C:\App\hpnotifications.exe becomes the quoted path
                        // followed by -ToastActivated, so paths containing spaces stay one
                        // argument.
                        string newActivatorPath = "\"" + appPath + "\" -ToastActivated";
                        if (currentActivatorPath != newActivatorPath)
                        {
                            hkeyUser.SetValue(string.Empty, newActivatorPath);
                            return;
                        }
                    }
                }
            }
            catch
            {
                // The HKLM step runs after a failure here, after finding a matching user value,
                // and when the user has no such key.
                LOG.Error("Error while setting custom activator.");
            }
            // User doesn't have it, set in HKLM
            using (RegistryKey hkey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Classes\CLSID\" + customActivatorGuid + "\\LocalServer32", true)!)
            {
                // This block is outside the try, so its exceptions reach the catch in
                // SetAumidKeys.
                if (hkey != null)
                {
                    string currentActivatorPath = (string)hkey.GetValue(string.Empty)!;
                    string newActivatorPath = "\"" + appPath + "\" -ToastActivated";
                    if (currentActivatorPath != newActivatorPath)
                    {
                        hkey.SetValue(string.Empty, newActivatorPath);
                    }
                }
            }

        }

        /// <summary>
        /// Deletes the AUMID key through HKCR, then the HKLM copy. Returns true only when the HKCR
        /// delete succeeded.
        /// </summary>
        public static bool RemoveAumidKeys(string aumid)
        {
            if (string.IsNullOrWhiteSpace(aumid))
            {
                throw new ArgumentNullException("AUMID cannot be null.");
            }

            try
            {
                RegistryKey? hkey = Registry.ClassesRoot.OpenSubKey(@"AppUserModelId\" + aumid, true)!;
                if (hkey != null)
                {
                    hkey.Close(); // Attempt to close the key just in case it is being used.
                }
                // throwOnMissingSubKey is true, so a missing registration throws. The HKLM delete
                // is then skipped and false is returned.
                Registry.ClassesRoot.DeleteSubKey(@"AppUserModelId\" + aumid, true);
                RegistryKey hkey2 = Registry.LocalMachine.OpenSubKey(@"Software\Classes\AppUserModelId\" + aumid, true)!;
                if (hkey2 != null)
                {
                    hkey2.Close(); // Attempt to close the key just in case it is being used.
                }
                // Deleting through the merged HKCR view may already have removed the HKLM key.
                Registry.LocalMachine.DeleteSubKey(@"Software\Classes\AppUserModelId\" + aumid, false);
                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
