/*
 * Writes each message to standard output instead of sending it anywhere. Open and Close always
 * succeed, so every base-class operation reports Success.
 */
using IXVEVO.Analytics.Session;
using System;

namespace IXVEVO.Analytics.Emitters
{
    internal class ConsoleDataEmitter : AbstractDataEmitter
    {
        public ConsoleDataEmitter(AppSession appSession) : base(appSession, DataEmitterType.Console)
        {
        }

        #region implementation

        protected override AnalyticsResult Open()
        {
            return AnalyticsResult.Success;
        }

        protected override AnalyticsResult Close()
        {
            return AnalyticsResult.Success;
        }

        protected override string Send(string pMessage, out AnalyticsResult sendErrorCode)
        {
            Console.WriteLine(pMessage);
            sendErrorCode = AnalyticsResult.Success;
            // The consent and privacy-document outputs stay empty, because this reply contains
            // neither of their markers.
            return "::ACK::";
        }
        #endregion
    }
}
