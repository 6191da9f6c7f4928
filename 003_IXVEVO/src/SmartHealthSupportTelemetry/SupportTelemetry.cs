using IXVEVO.NetworkProxy.Http;
using IXVEVO.SmartHealthLib;
using log4net;
using Microsoft.Win32;
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;

namespace IXVEVO.SmartHealthSupportTelemetry
{
    /// <summary>
    /// Support telemetry settings, copied from the manifest's TelemetrySupport section.
    /// </summary>
    internal class TelemetrySupportConfig
    {
        public bool IsTelemetrySupportEnabled { get; set; }
        public bool IncludeAllStatuses { get; set; }
        public int IncludeAllStatusesCount { get; set; }
        public List<string> EntitlementSupport { get; set; } = new List<string>();
        public string TelemetryUrl { get; set; }
        public string EUTelemetryUrl { get; set; }
        public TimeSpan Interval { get; set; }
        public TimeSpan TimeOut { get; set; }
    }

    /// <summary>
    /// Collects the outcome of each step the service takes (true: done, false: failed) and sends
    /// them with the last discovery response to the configured telemetry URL.
    /// </summary>
    internal class SupportTelemetry
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(SupportTelemetry));
        private static readonly Lazy<SupportTelemetry> lazy = new Lazy<SupportTelemetry>(() => new SupportTelemetry());

        public static SupportTelemetry Instance => lazy.Value;

        private readonly ConcurrentDictionary<string, bool> stepStatuses = new ConcurrentDictionary<string, bool>();
        private DateTime lastSent = DateTime.MinValue;

        public TelemetrySupportConfig TelemetrySupportConfig { get; } = new TelemetrySupportConfig();

        /// <summary>
        /// The last discovery response, kept to be sent with the step statuses.
        /// </summary>
        public string ServiceMapData { get; set; }

        public void SetHPSSStepStatus(string step, bool status)
        {
            stepStatuses[step] = status;
        }

        /// <summary>
        /// Sends the failed steps (every step when IncludeAllStatuses is set) at most once per
        /// Interval. Returns whether the server accepted the report.
        /// </summary>
        public bool InitiateTelemetry()
        {
            TelemetrySupportConfig config = TelemetrySupportConfig;
            if (DateTime.UtcNow - lastSent < config.Interval)
            {
                return false;
            }

            var steps = stepStatuses.Where(s => config.IncludeAllStatuses || !s.Value).ToDictionary(s => s.Key, s => s.Value);
            string url = config.TelemetryUrl;
            try
            {
                string serialNumber = null;
                try { serialNumber = DeviceInformation.GetSerialNumber(); } catch { }
                string body = JsonConvert.SerializeObject(new { SerialNumber = serialNumber, Steps = steps, ServiceMapData });
                var client = new HttpProxyClient { Timeout = config.TimeOut > TimeSpan.Zero ? config.TimeOut : TimeSpan.FromSeconds(30) };
                using (HttpResponseMessage response = client.PostAsync(url, new StringContent(body, Encoding.UTF8, "application/json")).Result)
                {
                    LOG.Info($"Support telemetry sent, status {response.StatusCode}");
                    if (!response.IsSuccessStatusCode)
                    {
                        return false;
                    }
                }
                lastSent = DateTime.UtcNow;
                return true;
            }
            catch (Exception e)
            {
                LOG.Error("Unable to send support telemetry: " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Whether the signed-in user allows Windows notifications (PushNotifications ToastEnabled;
        /// a missing value means allowed).
        /// </summary>
        public bool GetWindowsNotification()
        {
            try
            {
                object value = Registry.GetValue(@"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\PushNotifications", "ToastEnabled", 1);
                return value == null || Convert.ToInt32(value) != 0;
            }
            catch (Exception e)
            {
                LOG.Error("Unable to read notification setting: " + e.Message);
                return true;
            }
        }
    }
}
