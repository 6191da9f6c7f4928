/*
 * Shared constants: an application user model ID, registry key paths and registry value names for
 * notification popup state, and an enum naming two services.
 */
namespace IXVEVO.Notifications.Library
{
    public static class Constants
    {
        public const string AUMID = "IXVEVO.Notifications";
        public const string HK_SERVICESCAN = @"Software\Policies\IXVEVO\Consent";
        public const string HK_NOTIF = @"Software\IXVEVO\Notifications\ServicesScan";
        public const string HK_NOTIF_CONSENT = @"SOFTWARE\Policies\IXVEVO\Notifications\ServicesScan\Consent";

        public const string R_LAST_ACTION_RESULT = @"LastPopupActionResult";

        /// <summary>
        /// Value names under which snooze length and snooze time are stored.
        /// </summary>
        public const string R_POPUP_SNOOZE_DURATION = @"SnoozeDuration";
        public const string R_POPUP_TIME_SNOOZED = @"TImeSnoozed";

        public enum Service { ActiveCare, TroubleshooterPopup };
    }
}
