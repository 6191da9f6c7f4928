/*
 * Builds the discovery request body through two factory methods that differ only in the PIN type,
 * then serializes it with Newtonsoft.Json under the snake_case names its attributes give.
 */
using IXVEVO.SmartHealth.DeviceULR;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace IXVEVO.SmartHealthLib
{
    /// <summary>
    /// Body of a discovery query: the PIN (a customer PIN from the enrollment file, or the device's
    /// own), the device's SNR IDs, its processing permissions and, when the manifest enables
    /// analytics, the device analytics.
    /// </summary>
    internal class DeviceULRRequest
    {
        /// <summary>
        /// StringEnumConverter writes the enum member's name, such as CPIN, instead of its number.
        /// </summary>
        [JsonProperty("pin_type")]
        [JsonConverter(typeof(StringEnumConverter))]
        public ULRRequestType PinType { get; set; }

        [JsonProperty("pin")]
        public string Pin { get; set; }

        [JsonProperty("snr_id")]
        public string SnrId { get; set; }

        [JsonProperty("snr_id_without_localization")]
        public string SnrIdWithoutLocalization { get; set; }

        [JsonProperty("processing_permissions")]
        public ProcessingPermissions ProcessingPermissions { get; set; }

        /// <summary>
        /// Ignoring nulls drops the analytics key entirely when the toggle is off, rather than
        /// sending a null value.
        /// </summary>
        [JsonProperty("analytics", NullValueHandling = NullValueHandling.Ignore)]
        public IXVEVO.SmartHealth.DeviceULR.Analytics Analytics { get; set; }

        public static DeviceULRRequest CreateCPINRequest(string cpin, string snrId, string snrIdWithoutLocalization)
        {
            return Create(ULRRequestType.CPIN, cpin, snrId, snrIdWithoutLocalization);
        }

        public static DeviceULRRequest CreateDPINRequest(string dpin, string snrId, string snrIdWithoutLocalization)
        {
            return Create(ULRRequestType.DPIN, dpin, snrId, snrIdWithoutLocalization);
        }

        private static DeviceULRRequest Create(ULRRequestType type, string pin, string snrId, string snrIdWithoutLocalization)
        {
            // Permissions are created fresh for each request, and the analytics toggle is read
            // here, so a request reflects the toggle as it was when built, not when it is
            // serialized.
            return new DeviceULRRequest
            {
                PinType = type,
                Pin = pin,
                SnrId = snrId,
                SnrIdWithoutLocalization = snrIdWithoutLocalization,
                ProcessingPermissions = new ProcessingPermissions(),
                Analytics = IXVEVO.SmartHealth.DeviceULR.Analytics.IsAnalyticsToggleOn() ? new IXVEVO.SmartHealth.DeviceULR.Analytics() : null
            };
        }

        /// <summary>
        /// Serializes with the attribute names above, so the output keys are the snake_case names
        /// rather than the property names.
        /// </summary>
        public string ToJson()
        {
            return JsonConvert.SerializeObject(this);
        }
    }
}
