using IXVEVO.Notifications.Library;
using System;
namespace IXVEVO.Notifications.TroubleshooterPopup
{
    /// <summary>
    /// Provides functionality to manage Troubleshooter Popup notifications and related operations.
    /// </summary>
    public static class TroubleshooterPopupNotificationWrapper
    {
        /// <summary>
        /// Checks whether the Active Care feature is enrolled for the device.
        /// </summary>
        /// <returns><c>true</c> if Active Care is enrolled; otherwise, <c>false</c>.</returns>
        public static bool IsDeviceActiveCareEnrolled()
        {
            // No try/catch here or in the consent and counter getters, so library failures reach
            // the caller instead of a default.
            return Library.TroubleshooterPopup.IsDeviceActiveCareEnrolled();
        }

        /// <summary>
        /// Retrieves the current snooze counter value for Troubleshooter Popup notifications.
        /// </summary>
        /// <returns>The snooze counter value (integer) indicating how many times the notification has been snoozed.</returns>
        public static int GetSnoozeCounterValue()
        {
            return Library.TroubleshooterPopup.GetSnoozeCounterValue();
        }

        /// <summary>
        /// Gets the current popup consent state for the Troubleshooter Popup notification.
        /// </summary>
        /// <returns>A string representing the popup consent state.</returns>
        public static string GetPopupConsentState()
        {
            return Library.TroubleshooterPopup.GetPopupConsentState();
        }

        /// <summary>
        /// Gets the user consent state for the Troubleshooter Popup notification.
        /// </summary>
        /// <returns>A string representing the user consent state.</returns>
        public static string GetUserConsentState()
        {
            return Library.TroubleshooterPopup.GetUserConsentStateString();
        }

        /// <summary>
        /// Retrieves the time until which the Troubleshooter Popup notification is snoozed.
        /// </summary>
        /// <returns>A <see cref="DateTime"/> representing the snooze end time, or <see cref="DateTime.MinValue"/> if an error occurs.</returns>
        public static DateTime GetSnoozeUtilTime()
        {
            try
            {
                return Library.TroubleshooterPopup.GetSnoozeUntilTime();
            }
            catch
            {
                // Any exception from the library, not just a missing value, collapses to
                // DateTime.MinValue, so callers cannot tell "never snoozed" from "lookup failed"
                // and should treat MinValue as already expired.
                return DateTime.MinValue;
            }
        }

        /// <summary>
        /// Executes the Troubleshooter Popup notification.
        /// </summary>
        /// <param name="arguments">Command-line arguments for the notification execution (default is "-n TroubleshooterPopup -d 60").</param>
        public static void RunTroubleshooterNotification(string arguments = "-n TroubleshooterPopup -d 60")
        {
            // Unlike the snooze and reappear lookups, this call is not wrapped, so any library
            // exception propagates to the caller.
            Library.TroubleshooterPopup.RunTroubleshooterNotification(arguments);
        }

        /// <summary>
        /// Runs the notification uninstaller.
        /// </summary>
        /// <returns><c>true</c> if uninstall is successful; otherwise, <c>false</c>.</returns>
        public static bool RunNotificationUninstaller()
        {
            try
            {
                // Calls ToastNotification rather than TroubleshooterPopup, so uninstalling from
                // this wrapper affects whatever that shared uninstaller removes, not only this
                // popup.
                Library.ToastNotification.RunUninstaller();
                return true;
            }
            catch
            {
                // The return only reports whether the uninstaller call threw; true does not
                // confirm the notification was actually removed.
                return false;
            }
        }

        /// <summary>
        /// Retrieves the reappearance date of the notification.
        /// </summary>
        /// <returns>The reappearance date as <see cref="DateTime"/>, or DateTime.MinValue if an error occurs.</returns>
        public static DateTime ReappearAfterDays()
        {
            try
            {
                return Library.TroubleshooterPopup.ReappearAfterDays();
            }
            catch
            {
                // Same MinValue convention as the snooze lookup, so a failed read makes the popup
                // look due to reappear immediately.
                return DateTime.MinValue;
            }
        }
    }
}
