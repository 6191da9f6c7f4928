using IXVEVO.Notifications.Library;

namespace IXVEVO.Notifications.ActiveCare
{
    public static class ActiveCareNotificationWrapper
    {

        /// <summary>
        /// Determines whether the current device is eligible for ActiveCare services.
        /// </summary>
        /// <returns>true if the device is eligible for ActiveCare; otherwise, false.</returns>
        public static bool IsDeviceActiveCareEligible()
        {
            // Eligibility is read as a property while enrollment and consent are method calls;
            // eligibility and enrollment are separate checks and one does not imply the other.
            return Library.ActiveCare.IsDeviceActiveCareEligible;
        }

        /// <summary>
        /// Determines whether the user has accepted ActiveCare consent.
        /// </summary>
        /// <returns>true if ActiveCare consent is accepted; otherwise, false.</returns>
        public static bool IsActiveCareConsentAccepted()
        {
            return Library.ActiveCare.IsActiveCareConsentAccepted();
        }

        /// <summary>
        /// Checks whether the current device is enrolled in ActiveCare.
        /// </summary>
        /// <returns>True if the device is enrolled in ActiveCare; otherwise, false.</returns>
        public static bool IsDeviceActiveCareEnrolled()
        {
            return Library.ActiveCare.IsDeviceActiveCareEnrolled();
        }

        /// <summary>
        ///  Executes the active care notification.
        /// </summary>
        /// <param name="arguments">Contains command line format necessary to execute the application</param>
        public static void RunActiveCareNotification(string arguments = "-n ActiveCare -d 60")
        {

            // The default arguments pass ActiveCare as the name, so callers overriding them must
            // keep a -n value if the launcher expects one.
            Library.ActiveCare.RunActiveCareNotification(arguments);
        }

        /// <summary>
        /// Runs the notification uninstaller.
        /// </summary>
        /// <returns>
        /// <c>true</c> if uninstall launched successfully; otherwise, <c>false</c>.
        /// </returns>
        public static bool RunNotificationUninstaller()
        {
            try
            {
                // This resolves to the same ToastNotification uninstaller the troubleshooter
                // wrapper uses, so running either wrapper's uninstaller has the same effect.
                ToastNotification.RunUninstaller();
                return true;
            }
            catch
            {
                // False only means the call threw; any exception is swallowed here.
                return false;
            }
        }

        /// <summary>
        /// Retrieves the current value of the snooze counter.
        /// </summary>
        /// <returns>The number of times a notification has been snoozed.</returns>
        public static int GetSnoozeCounterValue()
        {
            return Library.ActiveCare.GetSnoozeCounterValue();
        }
    }
}
