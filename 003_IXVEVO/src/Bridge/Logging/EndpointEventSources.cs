using System;
using System.Diagnostics.Tracing;

namespace Ixvevo.Bridge.Logging
{
    // The event sources of the other RPC endpoints, written as ApplicationHelperEventSource.

    [EventSource(Name = "Hp-Bridge-SystemInformation")]
    internal sealed class SystemInformationEventSource : EventSource, IHsaEventSource
    {
        private SystemInformationEventSource()
        { }

        private static Lazy<SystemInformationEventSource> log = new Lazy<SystemInformationEventSource>(() => new SystemInformationEventSource());

        public static SystemInformationEventSource Log => log.Value;

        public String ClientId => "debug";

        [NonEvent]
        public void Info(string message) => this.Info(message, this.ClientId);

        [NonEvent]
        public void Warn(string message) => this.Warn(message, this.ClientId);

        [NonEvent]
        public void Error(string message) => this.Error(message, this.ClientId);

        [Event(1, Level = EventLevel.Informational)]
        private void Info(string message, string clientId)
        {
            if (IsEnabled()) WriteEvent(1, message, clientId);
        }

        [Event(2, Level = EventLevel.Warning)]
        private void Warn(string message, string clientId)
        {
            if (IsEnabled()) WriteEvent(2, message, clientId);
        }

        [Event(3, Level = EventLevel.Error)]
        private void Error(string message, string clientId)
        {
            if (IsEnabled()) WriteEvent(3, message, clientId);
        }
    }

    [EventSource(Name = "Hp-Bridge-Network")]
    internal sealed class NetworkEventSource : EventSource, IHsaEventSource
    {
        private NetworkEventSource()
        { }

        private static Lazy<NetworkEventSource> log = new Lazy<NetworkEventSource>(() => new NetworkEventSource());

        public static NetworkEventSource Log => log.Value;

        public String ClientId => "debug";

        [NonEvent]
        public void Info(string message) => this.Info(message, this.ClientId);

        [NonEvent]
        public void Warn(string message) => this.Warn(message, this.ClientId);

        [NonEvent]
        public void Error(string message) => this.Error(message, this.ClientId);

        [Event(1, Level = EventLevel.Informational)]
        private void Info(string message, string clientId)
        {
            if (IsEnabled()) WriteEvent(1, message, clientId);
        }

        [Event(2, Level = EventLevel.Warning)]
        private void Warn(string message, string clientId)
        {
            if (IsEnabled()) WriteEvent(2, message, clientId);
        }

        [Event(3, Level = EventLevel.Error)]
        private void Error(string message, string clientId)
        {
            if (IsEnabled()) WriteEvent(3, message, clientId);
        }
    }

    [EventSource(Name = "Hp-Bridge-Omen")]
    internal sealed class OmenEventSource : EventSource, IHsaEventSource
    {
        private OmenEventSource()
        { }

        private static Lazy<OmenEventSource> log = new Lazy<OmenEventSource>(() => new OmenEventSource());

        public static OmenEventSource Log => log.Value;

        public String ClientId => "debug";

        [NonEvent]
        public void Info(string message) => this.Info(message, this.ClientId);

        [NonEvent]
        public void Warn(string message) => this.Warn(message, this.ClientId);

        [NonEvent]
        public void Error(string message) => this.Error(message, this.ClientId);

        [Event(1, Level = EventLevel.Informational)]
        private void Info(string message, string clientId)
        {
            if (IsEnabled()) WriteEvent(1, message, clientId);
        }

        [Event(2, Level = EventLevel.Warning)]
        private void Warn(string message, string clientId)
        {
            if (IsEnabled()) WriteEvent(2, message, clientId);
        }

        [Event(3, Level = EventLevel.Error)]
        private void Error(string message, string clientId)
        {
            if (IsEnabled()) WriteEvent(3, message, clientId);
        }
    }

    [EventSource(Name = "Hp-Bridge-Diagnostics")]
    internal sealed class DiagnosticsEventSource : EventSource, IHsaEventSource
    {
        private DiagnosticsEventSource()
        { }

        private static Lazy<DiagnosticsEventSource> log = new Lazy<DiagnosticsEventSource>(() => new DiagnosticsEventSource());

        public static DiagnosticsEventSource Log => log.Value;

        public String ClientId => "debug";

        [NonEvent]
        public void Info(string message) => this.Info(message, this.ClientId);

        [NonEvent]
        public void Warn(string message) => this.Warn(message, this.ClientId);

        [NonEvent]
        public void Error(string message) => this.Error(message, this.ClientId);

        [Event(1, Level = EventLevel.Informational)]
        private void Info(string message, string clientId)
        {
            if (IsEnabled()) WriteEvent(1, message, clientId);
        }

        [Event(2, Level = EventLevel.Warning)]
        private void Warn(string message, string clientId)
        {
            if (IsEnabled()) WriteEvent(2, message, clientId);
        }

        [Event(3, Level = EventLevel.Error)]
        private void Error(string message, string clientId)
        {
            if (IsEnabled()) WriteEvent(3, message, clientId);
        }
    }

    [EventSource(Name = "Hp-Bridge-PerfAdvisor")]
    internal sealed class PerfAdvisorEventSource : EventSource, IHsaEventSource
    {
        private PerfAdvisorEventSource()
        { }

        private static Lazy<PerfAdvisorEventSource> log = new Lazy<PerfAdvisorEventSource>(() => new PerfAdvisorEventSource());

        public static PerfAdvisorEventSource Log => log.Value;

        public String ClientId => "debug";

        [NonEvent]
        public void Info(string message) => this.Info(message, this.ClientId);

        [NonEvent]
        public void Warn(string message) => this.Warn(message, this.ClientId);

        [NonEvent]
        public void Error(string message) => this.Error(message, this.ClientId);

        [Event(1, Level = EventLevel.Informational)]
        private void Info(string message, string clientId)
        {
            if (IsEnabled()) WriteEvent(1, message, clientId);
        }

        [Event(2, Level = EventLevel.Warning)]
        private void Warn(string message, string clientId)
        {
            if (IsEnabled()) WriteEvent(2, message, clientId);
        }

        [Event(3, Level = EventLevel.Error)]
        private void Error(string message, string clientId)
        {
            if (IsEnabled()) WriteEvent(3, message, clientId);
        }
    }
}
