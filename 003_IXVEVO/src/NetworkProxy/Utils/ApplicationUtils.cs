/*
 * Tells whether the token of the current process belongs to the built-in Administrators role.
 */
using System;
using System.Security.Principal;

namespace IXVEVO.NetworkProxy.Utils
{
    static class ApplicationUtils
    {
        private static readonly log4net.ILog Log = LogHelper.GetLogger(typeof(ApplicationUtils));

        /// <summary>
        /// Whether current process is running as administrator.
        /// </summary>
        public static bool RunningasAdmin()
        {
            bool isElevated = false;
            try
            {
                using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
                {
                    WindowsPrincipal principal = new WindowsPrincipal(identity);
                    // Under UAC, an administrator running without elevation gets false here,
                    // because the filtered token does not count as a member of Administrators.
                    isElevated = principal.IsInRole(WindowsBuiltInRole.Administrator);
                }
            }
            catch (Exception ex)
            {
                // Any failure is logged, and the method reports the process as not elevated.
                Log.Error(ex);
            }
            return isElevated;
        }
    }
}
