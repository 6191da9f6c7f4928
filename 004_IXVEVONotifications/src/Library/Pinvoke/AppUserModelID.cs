using System.Runtime.InteropServices;

namespace IXVEVO.Notifications.Library.Pinvoke
{
    /// <summary>
    /// Sets the explicit AppUserModelID of the current process, which the shell uses to attribute
    /// its toasts. Must run before the process shows any window or toast.
    /// </summary>
    public static class AppUserModelID
    {
        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        private static extern int SetCurrentProcessExplicitAppUserModelID(string AppID);

        public static void SetAppUserModelID(string appId)
        {
            Marshal.ThrowExceptionForHR(SetCurrentProcessExplicitAppUserModelID(appId));
        }
    }
}
