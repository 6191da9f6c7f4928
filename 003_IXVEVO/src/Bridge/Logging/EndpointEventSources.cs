/*
 * Gives each RPC endpoint area its own named EventSource. Every Log field holds a single
 * EndpointEventSource that writes Info, Warn and Error as self-describing events carrying the
 * message and a client id.
 */
using System;
using System.Diagnostics.Tracing;

namespace Ixvevo.Bridge.Logging
{
    /// <summary>
    /// The trace event source of an RPC endpoint that has no provider of its own, named for the
    /// endpoint; it writes the same Info, Warn and Error events as ApplicationHelperEventSource.
    /// </summary>
    internal sealed class EndpointEventSource : EventSource, IHsaEventSource
    {
        /// <summary>
        /// The name becomes the provider name. EventSource also derives the provider GUID from this
        /// name, so listeners subscribe by name.
        /// </summary>
        internal EndpointEventSource(string name) : base(name)
        { }

        /// <summary>
        /// Every event from this class carries the fixed client id "debug".
        /// </summary>
        public String ClientId => "debug";

        /// <summary>
        /// Write with an anonymous object creates a self-describing event named "Info". Its two
        /// fields, message and clientId, are the payload listeners see.
        /// </summary>
        public void Info(string message) => Write("Info", new EventSourceOptions { Level = EventLevel.Informational }, new { message, clientId = ClientId });

        public void Warn(string message) => Write("Warn", new EventSourceOptions { Level = EventLevel.Warning }, new { message, clientId = ClientId });

        public void Error(string message) => Write("Error", new EventSourceOptions { Level = EventLevel.Error }, new { message, clientId = ClientId });
    }

    internal static class SystemInformationEventSource
    {
        /// <summary>
        /// Static readonly, so the source is created once per process when this class is first
        /// used, and every caller shares it.
        /// </summary>
        public static readonly IHsaEventSource Log = new EndpointEventSource("Hp-Bridge-SystemInformation");
    }

    internal static class NetworkEventSource
    {
        public static readonly IHsaEventSource Log = new EndpointEventSource("Hp-Bridge-Network");
    }

    internal static class OmenEventSource
    {
        public static readonly IHsaEventSource Log = new EndpointEventSource("Hp-Bridge-Omen");
    }

    internal static class DiagnosticsEventSource
    {
        public static readonly IHsaEventSource Log = new EndpointEventSource("Hp-Bridge-Diagnostics");
    }

    internal static class PerfAdvisorEventSource
    {
        public static readonly IHsaEventSource Log = new EndpointEventSource("Hp-Bridge-PerfAdvisor");
    }
}
