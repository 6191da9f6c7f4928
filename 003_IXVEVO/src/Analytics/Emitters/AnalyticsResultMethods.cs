using System;
using System.Collections.Generic;
using System.Linq;

namespace IXVEVO.Analytics.Emitters
{
    /// <summary>
    /// Converts Send() (RPC/Web Message) results to an enumerated Error Code. 
    /// </summary>
    internal static class AnalyticsResultMethods
    {
        private static readonly log4net.ILog LOG = log4net.LogManager.GetLogger(typeof(AnalyticsResult));

        // Dictionary of TA return messages that don't conform to the "XYZ_ERR" format.
        private static Dictionary<string, AnalyticsResult> _taNonStandardResultCodeMap = new Dictionary<string, AnalyticsResult>()
        { { "Certification validation failed for this peer", AnalyticsResult.ApplicationNotSigned },
          { "Max number of concurrent connections was reached.", AnalyticsResult.MaxNumberOfClientConnectionsReached }
        };

        public static bool Success(this AnalyticsResult result)
        {
            return result == AnalyticsResult.Success;
        }

        /// <summary>
        /// Maps a reply to a code. Success markers are checked first, then an "ErrorCode :" value,
        /// then exact-match non-standard messages. Anything else, including an empty reply, stays
        /// GenericError.
        /// </summary>
        public static AnalyticsResult MessageToStatusCode(string pMessage)
        {
            // message was successful if it contains ACK/SUCCESS, consent record or privacy documents keyword.
            AnalyticsResult result = AnalyticsResult.GenericError;

            if (pMessage.Contains("::ACK::") ||
                pMessage.Contains("::SUCCESS::") ||
                pMessage.Contains("::CONSENT_RECORD::") ||
                pMessage.Contains("::PRIVACY_DOCUMENTS::"))
            {
                result = AnalyticsResult.Success;
            }
            else
            {
                // If the returned message is not something we've seen before, try to parse an error code.
                string errorCode = ParseErrorCode(pMessage);

                // We're trying to parse a non-standard TA message
                if (errorCode == String.Empty && _taNonStandardResultCodeMap.ContainsKey(pMessage))
                {
                    result = _taNonStandardResultCodeMap[pMessage];
                }
                else // TA message can be parsed for an error code indicated by the word "ErrorCode :"
                {
                    try
                    {
                        // If we don't have an existing mapping for the error code, this line will generate a
                        // "Requested value 'errorCode' was not found" exception
                        result = (AnalyticsResult)Enum.Parse(typeof(TaOutputErrorMap), errorCode);
                    }
                    catch
                    {
                        LOG.Error($"(MessageToErrorCode) Unknown error message recieved from TA: {pMessage}");
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Returns the text between "ErrorCode :" and the next double quote, with leading spaces
        /// trimmed; for example "ErrorCode : FOO_ERR\"" gives "FOO_ERR". With no quote after the
        /// marker it is empty.
        /// </summary>
        private static string ParseErrorCode(string pMessage)
        {
            string statusCode = string.Empty;

            if (pMessage.Contains("ErrorCode :"))
            {
                string[] messages = pMessage.Split(new[] { "ErrorCode :" }, StringSplitOptions.None);
                if (messages != null && messages.Length > 1 && messages[1].Contains("\""))
                {
                    statusCode = messages[1].Substring(0, messages[1].IndexOf("\"")).TrimStart();
                }
            }
            return statusCode;
        }
    }
}
