/*
 * Builds text messages by joining the app name, a fixed marker and an optional payload, with no
 * other separator. For example, FormatConnectAppMessage("App") yields "App::CONNECT_APP::" and
 * FormatSendEventsMessage("App", "[...]") yields "App::COLLECT_DATACLASS::[...]". The request
 * markers name the operation asked for, and the response markers label replies. ErrorResponse is a
 * plain text prefix, not a marker delimited by colons.
 */
using IXVEVO.Analytics.Consent;

namespace IXVEVO.Analytics.Helpers
{
    internal static class MessageFormatHelper
    {
        public const string ConnectAppMessage = "::CONNECT_APP::";
        public const string RegisterDataclassMessage = "::REGISTER_DATACLASS::";
        public const string CollectDataclassMessage = "::COLLECT_DATACLASS::";

        public const string GetConsentMessage = "::GET_CONSENT::";
        public const string SetConsentMessage = "::SET_CONSENT::";
        public const string GetDocumentsMessage = "::GET_PRIVACY_DOCUMENTS::";

        public const string ConsentRecordResponse = "::CONSENT_RECORD::";
        public const string AckResponse = "::ACK::";
        public const string SuccessResponse = "::SUCCESS::";
        public const string PrivacyDocumentsResponse = "::PRIVACY_DOCUMENTS::";
        public const string ErrorResponse = "ErrorCode :";

        #region request

        public static string FormatSendEventsMessage(string appName, string events)
        {
            return appName + CollectDataclassMessage + events;
        }

        public static string FormatRegisterDataclassMessage(string appName, string registrationClass)
        {
            return appName + RegisterDataclassMessage + registrationClass;
        }

        public static string FormatConnectAppMessage(string appName)
        {
            return appName + ConnectAppMessage;
        }

        public static string FormatGetConsentMessage(string appName)
        {
            return appName + GetConsentMessage;
        }

        public static string FormatSetConsentMessage(string appName, ProcessingPermissions permissions)
        {
            // The permissions are appended as the JSON text their ToJson returns.
            return appName + SetConsentMessage + permissions.ToJson();
        }

        public static string FormatGetPrivacyDocumentsMessage(string appName)
        {
            return appName + GetDocumentsMessage;
        }

        #endregion

        #region response

        public static string FormatPrivacyDocumentsMessage(string appName, PrivacyDocuments documents)
        {
            // documents is appended through its string conversion, so the payload is whatever its
            // ToString produces.
            return appName + PrivacyDocumentsResponse + documents;
        }

        #endregion
    }
}
