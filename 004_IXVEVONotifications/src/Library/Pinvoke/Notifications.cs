using System.Runtime.InteropServices;

namespace IXVEVO.Notifications.Library.Pinvoke
{
    /// <summary>
    /// Reads the interactive user's notification state from the shell, so a toast is not raised
    /// over a full-screen or presentation app or during quiet hours.
    /// </summary>
    public static class Notifications
    {
        private enum QUERY_USER_NOTIFICATION_STATE
        {
            QUNS_NOT_PRESENT = 1,
            QUNS_BUSY = 2,
            QUNS_RUNNING_D3D_FULL_SCREEN = 3,
            QUNS_PRESENTATION_MODE = 4,
            QUNS_ACCEPTS_NOTIFICATIONS = 5,
            QUNS_QUIET_TIME = 6,
            QUNS_APP = 7
        }

        [DllImport("shell32.dll")]
        private static extern int SHQueryUserNotificationState(out QUERY_USER_NOTIFICATION_STATE pquns);

        /// <summary>
        /// Throws the failed HRESULT as an exception; the callers treat any exception as "do not
        /// show".
        /// </summary>
        private static QUERY_USER_NOTIFICATION_STATE GetState()
        {
            Marshal.ThrowExceptionForHR(SHQueryUserNotificationState(out QUERY_USER_NOTIFICATION_STATE state));
            return state;
        }

        /// <summary>
        /// False while a full-screen app (busy or Direct3D) or presentation mode holds the screen.
        /// </summary>
        public static bool CanShowToastInCurrentWindowState()
        {
            var state = GetState();
            return state != QUERY_USER_NOTIFICATION_STATE.QUNS_BUSY
                && state != QUERY_USER_NOTIFICATION_STATE.QUNS_RUNNING_D3D_FULL_SCREEN
                && state != QUERY_USER_NOTIFICATION_STATE.QUNS_PRESENTATION_MODE;
        }

        /// <summary>
        /// False while quiet hours (focus assist) hold notifications back.
        /// </summary>
        public static bool IsFocusAssistDisabled()
        {
            return GetState() != QUERY_USER_NOTIFICATION_STATE.QUNS_QUIET_TIME;
        }
    }
}
