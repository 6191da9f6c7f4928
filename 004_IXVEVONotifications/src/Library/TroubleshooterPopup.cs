using log4net;
using Microsoft.Win32;
using Pinvoke;
using System;

namespace IXVEVO.Notifications.Library
{
    /// <summary>
    /// State of the Troubleshooter popup: the user's answer, snoozes and download, kept in the
    /// user's hive and, for a permanent answer, in the machine's policy key.
    /// </summary>
    public static class TroubleshooterPopup
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(TroubleshooterPopup));

        public static class Constants
        {
            public enum ConsentState
            {
                /// <summary>
                /// Denotes that the consent hasn't been set yet.
                /// </summary>
                New,

                /// <summary>
                /// TEMPORARY: Denotes that the popup was snoozed
                /// </summary>
                Snoozed = 2,

                /// <summary>
                /// PERMANENT: Denotes that the user asked never to see the popup again.
                /// </summary>
                Rejected = 3,

                /// <summary>
                /// PERMANENT: Denotes that the user accepted the offer.
                /// </summary>
                Accepted = 4,

                /// <summary>
                /// Denotes that the consent hasn't been read yet.
                /// </summary>
                Unknown = 5,

                /// <summary>
                /// Denotes that the user downloaded the offered app.
                /// </summary>
                Downloaded = 6,
            }

            public const string R_CONSENT_STATE = "TroubleshooterPopupConsentState";
            public const string R_SNOOZE_COUNTER = "TroubleshooterPopupSnoozeCounter";
            public const string R_SNOOZED_UNTIL = "TroubleshooterPopupTimeSnoozedUntil";
            public const string R_REAPPEAR_AFTER = "TroubleshooterPopupReappearAfterDays";
        }

        /// <summary>
        /// Uses the process's own HKCU: called by the notification app, which runs as the user.
        /// </summary>
        public static void CreateCurrentUserKeys()
        {
            using RegistryKey popupRegistry = Registry.CurrentUser.CreateSubKey(Library.Constants.HK_NOTIF, true)!;
            if (popupRegistry.GetValue(Constants.R_CONSENT_STATE) == null)
            {
                popupRegistry.SetValue(Constants.R_CONSENT_STATE, Constants.ConsentState.New);
            }
        }

        /// <summary>
        /// Records the user's answer in the process's own HKCU, as the enum name.
        /// </summary>
        public static void SetConsentState(Constants.ConsentState state)
        {
            using RegistryKey popupRegistry = Registry.CurrentUser.CreateSubKey(Library.Constants.HK_NOTIF, true)!;
            popupRegistry.SetValue(Constants.R_CONSENT_STATE, state);
        }

        public static bool IsDeviceActiveCareEnrolled()
        {
            return ActiveCare.IsDeviceActiveCareEnrolled();
        }

        public static int GetSnoozeCounterValue()
        {
            return ActiveCare.GetSnoozeCounterValue(Constants.R_SNOOZE_COUNTER);
        }

        /// <summary>
        /// The machine-wide answer (HKLM policy), as the enum name; Unknown when unset.
        /// </summary>
        public static string GetPopupConsentState()
        {
            try
            {
                using RegistryKey? policyKey = Registry.LocalMachine.OpenSubKey(Library.Constants.HK_NOTIF_CONSENT, false);
                return ParseConsentState(policyKey?.GetValue(Constants.R_CONSENT_STATE)).ToString();
            }
            catch (Exception e)
            {
                LOG.Error("Failed to read the popup consent state. " + e.Message);
                return Constants.ConsentState.Unknown.ToString();
            }
        }

        /// <summary>
        /// The logged-on user's answer, as the enum name; Unknown when unset or unreadable.
        /// </summary>
        public static string GetUserConsentStateString()
        {
            try
            {
                return ParseConsentState(ReadUserValue(Constants.R_CONSENT_STATE)).ToString();
            }
            catch (Exception e)
            {
                LOG.Error("Failed to read from HKEY_CURRENT_USER during impersonation attempt. " + e.Message + ".");
                return Constants.ConsentState.Unknown.ToString();
            }
        }

        /// <summary>
        /// End of the user's snooze (UTC); MinValue when unset or unparsable.
        /// </summary>
        public static DateTime GetSnoozeUntilTime()
        {
            return DateHelper.TryParseToUtc(ReadUserValue(Constants.R_SNOOZED_UNTIL)?.ToString());
        }

        /// <summary>
        /// When the user downloaded the offered app (UTC); MinValue when unset or unparsable.
        /// </summary>
        public static DateTime ReappearAfterDays()
        {
            return DateHelper.TryParseToUtc(ReadUserValue(Constants.R_REAPPEAR_AFTER)?.ToString());
        }

        /// <summary>
        /// Runs the Application as the Troubleshooter notification.
        /// </summary>
        /// <param name="args">The arguments to pass into the Toast Notification.</param>
        /// <exception cref="ArgumentNullException">Thrown when null or empty arguments are passed.</exception>
        public static void RunTroubleshooterNotification(string args)
        {
            if (string.IsNullOrWhiteSpace(args))
            {
                throw new ArgumentNullException("Empty arguments passed into hpnotifications.exe. Will not run.");
            }

            try
            {
                // The notification app writes a "never" answer into this policy key.
                Registry.LocalMachine.CreateSubKey(Library.Constants.HK_NOTIF_CONSENT, true)!.Close();
            }
            catch (Exception e)
            {
                LOG.Error("Unable to create HKLM keys for Troubleshooter Notification. " + e.Message);
            }

            uint exitCode = ToastNotification.Run(args);
            LOG.Debug("Troubleshooter notification exited with code " + exitCode + " with args \"" + args + "\".");
        }

        private static Constants.ConsentState ParseConsentState(object? value)
        {
            return Enum.TryParse(value?.ToString(), true, out Constants.ConsentState state) ? state : Constants.ConsentState.Unknown;
        }

        private static object? ReadUserValue(string name)
        {
            using Impersonator.Registry.ImpersonatedRegistryKey impersonatedHKCU = Impersonator.Registry.OpenCurrentUser(false);
            using RegistryKey? hkeyUser = impersonatedHKCU.RegistryKey.OpenSubKey(Library.Constants.HK_NOTIF, false);
            return hkeyUser?.GetValue(name);
        }
    }
}
