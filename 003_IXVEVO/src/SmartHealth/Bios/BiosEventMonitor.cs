/*
 * Passes BIOS events raised through WMI to subscribers of the static BiosConfigurationChangeEvent
 * as BiosWmiEventArgs. The add accessor starts a ManagementEventWatcher on the local root\WMI
 * namespace when the first handler arrives. The remove accessor stops and disposes it when the
 * last handler leaves. Both accessors run under lockObject, so the delegate and Watcher change
 * together. WmiEventHandler handles each arriving event: it reads the event's properties, maps
 * three of them onto enums and invokes the current handlers.
 */
using IXVEVO.SmartHealthLib.Enums;
using log4net;
using System;
using System.Linq;
using System.Management;

namespace IXVEVO.SmartHealth.Bios
{
    class BiosEventMonitor
    {
        private static readonly log4net.ILog LOG = LogManager.GetLogger(typeof(BiosEventMonitor));

        private const string WMI_QUERY = @"select * from HPBIOS_BIOSEvent";
        /// <summary>
        /// Non-null only while a watcher is running; StopWatcher resets it, so the next first
        /// subscriber builds a new one.
        /// </summary>
        private static ManagementEventWatcher Watcher = null;

        private static object lockObject = new object();


        private static EventHandler<BiosWmiEventArgs> _BiosConfigurationChangeEvent;
        public static event EventHandler<BiosWmiEventArgs> BiosConfigurationChangeEvent
        {
            add
            {
                lock (lockObject)
                {
                    // A null delegate means there are no subscribers, so the watcher is started
                    // only on the change from zero handlers to one.
                    if (_BiosConfigurationChangeEvent == null)
                    {
                        InitializeWatcher();
                    }

                    _BiosConfigurationChangeEvent += value;
                }
            }
            remove
            {
                lock (lockObject)
                {
                    _BiosConfigurationChangeEvent -= value;

                    // Removing the last handler leaves the delegate null, which is the signal to
                    // release the WMI subscription.
                    if (_BiosConfigurationChangeEvent == null)
                    {
                        StopWatcher();
                    }
                }
            }
        }

        /// <summary>
        /// Runs on the watcher's callback thread for each event. A missing property, a null value
        /// or a non-boolean Active throws, and the exception is logged instead of reaching the
        /// watcher. The event object is disposed in every case.
        /// </summary>
        static void WmiEventHandler(object sender, EventArrivedEventArgs e)
        {
            try
            {
                // The local copy keeps a handler removed on another thread after the null check
                // from turning the invocation into a null call.
                var handler = _BiosConfigurationChangeEvent;

                if (handler != null)
                {
                    string instanceName = e.NewEvent.Properties["InstanceName"].Value.ToString();
                    bool active = (bool)e.NewEvent.Properties["Active"].Value;
                    string eventName = e.NewEvent.Properties["Name"].Value.ToString();
                    string biosSettingName = e.NewEvent.Properties["Description"].Value.ToString();

                    BiosEventCategory category = BiosEventCategory.Unknown;
                    // TryParse leaves the enum's default value on failure, so the value is set
                    // back to Unknown; text that names no member, such as an empty string, ends as
                    // Unknown.
                    if (!Enum.TryParse<BiosEventCategory>(e.NewEvent.Properties["Category"].Value.ToString(), out category))
                    {
                        category = BiosEventCategory.Unknown;
                    }

                    BiosEventSeverity severity = BiosEventSeverity.Unknown;
                    if (!Enum.TryParse<BiosEventSeverity>(e.NewEvent.Properties["Severity"].Value.ToString(), out severity))
                    {
                        severity = BiosEventSeverity.Unknown;
                    }

                    BiosEventStatus status = BiosEventStatus.Unknown;
                    if (!Enum.TryParse<BiosEventStatus>(e.NewEvent.Properties["Status"].Value.ToString(), out status))
                    {
                        status = BiosEventStatus.Unknown;
                    }

                    var args = new BiosWmiEventArgs
                    {
                        InstanceName = instanceName,
                        Active = active,
                        EventName = eventName,
                        BiosSettingName = biosSettingName,
                        Category = category,
                        Severity = severity,
                        Status = status,
                    };
                    handler?.Invoke(sender, args);
                }
            }
            catch (Exception ex)
            {
                LOG.Error("Exception: " + ex.Message);
            }
            finally
            {
                e.NewEvent.Dispose();
            }
        }

        /// <summary>
        /// Connects to the local root\WMI namespace with default connection options and subscribes
        /// to every event of the class in WMI_QUERY. If connecting or starting fails, StopWatcher
        /// disposes any half-built watcher and leaves Watcher null.
        /// </summary>
        static void InitializeWatcher()
        {
            try
            {
                var biosScope = new ManagementScope(
                    string.Format(@"\\{0}\root\WMI", "localhost"),
                    null
                );
                biosScope.Connect();
                Watcher = new ManagementEventWatcher(biosScope, new EventQuery(WMI_QUERY));
                Watcher.EventArrived += new EventArrivedEventHandler(WmiEventHandler);
                Watcher.Start();
            }
            catch (Exception ex)
            {
                LOG.Error("Exception initializing HPBIOS_BIOSEvent watcher: " + ex.Message);
                StopWatcher();
            }
        }
        static void StopWatcher()
        {
            if (Watcher != null)
            {
                Watcher.Stop();
                // A new delegate over the same static method compares equal to the one that was
                // added, so this line detaches it.
                Watcher.EventArrived -= new EventArrivedEventHandler(WmiEventHandler);
                Watcher.Dispose();
                Watcher = null;
            }
        }

    }
}
