/*
 * Declares the consent read and write that each IEmitter carries, with its outcome reported as an
 * AnalyticsResult.
 */
using IXVEVO.Analytics.Emitters;

namespace IXVEVO.Analytics.Consent
{
    internal interface IEmitterConsent
    {
        /// <summary>
        /// The consent comes back as a string through the out parameter; the returned
        /// AnalyticsResult tells whether it can be used.
        /// </summary>
        AnalyticsResult GetConsent(out string ConsentObjectString);

        AnalyticsResult SetConsent(ProcessingPermissions permissions);
    }
}
