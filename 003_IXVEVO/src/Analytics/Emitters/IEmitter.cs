/*
 * Defines the transports a session can pick and the contract each one implements: sending
 * registrations and events, and answering privacy-document and consent requests.
 */
using System.Collections.Generic;
using IXVEVO.Analytics.Consent;
using IXVEVO.Analytics.DataClass;

namespace IXVEVO.Analytics.Emitters
{
    /// <summary>
    /// The transport an AnalyticsSession sends through.
    /// </summary>
    public enum DataEmitterType
    {
        Console,
        NamedPipe,
        RPC,
        Web,
        Auto,
        File
    }

    /// <summary>
    /// Results come back as AnalyticsResult codes and not as exceptions; the payload goes out
    /// through the out parameter.
    /// </summary>
    internal interface IEmitterAnalytics
    {
        AnalyticsResult GetPrivacyDocuments(out string documents);
    }

    /// <summary>
    /// Because IEmitter inherits IEmitterConsent, any transport that sends events must also answer
    /// GetConsent and SetConsent.
    /// </summary>
    internal interface IEmitter : IEmitterAnalytics, IEmitterConsent
    {
        DataEmitterType EmitterType { get; }

        /// <summary>
        /// Takes any sequence of data classes, while SendEvents below takes a concrete List.
        /// </summary>
        AnalyticsResult SendRegistration(IEnumerable<BaseDataClass> registrationClasses);

        AnalyticsResult SendEvents(List<BaseDataClass> dcEvents);
    }
}
