/*
 * Event source for the application helper endpoint. It is a single lazily created instance whose
 * public Info, Warn and Error methods add a fixed client id and forward to the private events 1, 2
 * and 3.
 */
using System;
using System.Diagnostics.Tracing;

namespace Ixvevo.Bridge.Logging
{
    /// <summary>
    /// Trace sessions select this provider by its name or GUID.
    /// </summary>
    [EventSource(Name = "Hp-Bridge-ApplicationHelper", Guid = "{99C6F8CE-20DD-4FC8-9647-9B25DA10F751}")]
    internal sealed class ApplicationHelperEventSource:EventSource, IHsaEventSource
    {
        private String clientId;

        private ApplicationHelperEventSource()
        { }

        /// <summary>
        /// Lazy creates the single instance on the first access to Log, thread-safely by default.
        /// </summary>
        private static Lazy<ApplicationHelperEventSource> log = new Lazy<ApplicationHelperEventSource>(() =>
        {
           return new ApplicationHelperEventSource();
        });

        public static ApplicationHelperEventSource Log
        {
            get { return log.Value; }
        }

        public String ClientId => "debug";

        /// <summary>
        /// NonEvent keeps these public helpers out of the event manifest, so only the private
        /// methods are events.
        /// </summary>
        [NonEvent]
        public void Info(string message)
        {
            this.Info(message, this.ClientId);
        }

        [NonEvent]
        public void Warn(string message)
        {
            this.Warn(message, this.ClientId);
        }

        [NonEvent]
        public void Error(string message)
        {
            this.Error(message, this.ClientId);
        }

        /// <summary>
        /// The number in each Event attribute must match the first argument of its WriteEvent call.
        /// </summary>
        [Event(1, Level = EventLevel.Informational)]
        private void Info(string message, string clientId)
        {
            // IsEnabled skips the write when no listener is attached.
            if (IsEnabled())
            {
                WriteEvent(1, message, clientId);
            }
        }

        [Event(2, Level = EventLevel.Warning)]
        private void Warn(string message, string clientId)
        {
            if (IsEnabled())
            {
                WriteEvent(2, message, clientId);
            }
        }

        [Event(3, Level = EventLevel.Error)]
        private void Error(string message, string clientId)
        {
            if (IsEnabled())
            {
                WriteEvent(3, message, this.ClientId);
            }
        }

   };
}
