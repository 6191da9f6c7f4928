/*
 * Describes the operations one analytics session offers: collecting and registering data classes,
 * sending them, setting the session's start and end times, and the consent and privacy-document
 * queries.
 */
using System;
using System.Collections.Generic;
using IXVEVO.Analytics.Consent;
using IXVEVO.Analytics.DataClass;
using IXVEVO.Analytics.Emitters;

namespace IXVEVO.Analytics.Session
{
    internal interface IAnalyticsSession
    {
        /// <summary>
        /// Collection and sending are separate calls; an event passed here is sent by SendEvents.
        /// </summary>
        AnalyticsResult CollectEvent(BaseDataClass analyticsEvent);
        AnalyticsResult RegisterDataClass(Type dataclassType);
        /// <summary>
        /// This overload registers several data class types in one call.
        /// </summary>
        AnalyticsResult RegisterDataClass(IEnumerable<Type> dataClassTypes);
        AnalyticsResult SendEvents();
        void SetAppSessionInitiated(string initiated);
        /// <summary>
        /// Unlike IEmitterConsent, this returns consent as a ConsentObject and not as a raw string.
        /// </summary>
        AnalyticsResult GetConsent(out ConsentObject consentObject);
        AnalyticsResult SetConsent(ProcessingPermissions permissions);
        AnalyticsResult SetStartTime(DateTime startTime);
        AnalyticsResult SetEndTime(DateTime endTime);
        /// <summary>
        /// PrivacyDocuments is a typed form of the string that IEmitterAnalytics returns.
        /// </summary>
        AnalyticsResult GetPrivacyDocuments(out PrivacyDocuments documents);
    }
}
