/*
 * Snapshots device facts for analytics reporting at construction time: consent popup state,
 * privacy app presence, born-on date, system ID, target region and manufacture month.
 * IsAnalyticsToggleOn separately reports whether configuration enables analytics, so callers can
 * check it before building the object.
 */
using IXVEVO.SmartHealthLib;
using log4net;
using Newtonsoft.Json;

namespace IXVEVO.SmartHealth.DeviceULR
{
    class Analytics
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(ProcessingPermissions));

        /// <summary>
        /// NullValueHandling.Ignore drops only null values, so the two bools are always serialized
        /// while null strings are left out.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public bool ActiveCarePopupConsent { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public bool PrivacySettingsAppPresent { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string BornOnDate { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string ManufacturedDate { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string SystemID { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string TargetRegion { get; set; }

        public Analytics()
        {
            ActiveCarePopupConsent = DeviceInformation.IsActiveCareConsentAccepted();
            PrivacySettingsAppPresent = DeviceInformation.IsPrivacySettingsAppPresent();
            BornOnDate = DeviceInformation.GetBornOnDate();
            SystemID = DeviceInformation.GetProduct();
            TargetRegion = DeviceInformation.GetTargetRegion();
            // Formats March 2023 as "03/2023". The '/' is the culture's date separator
            // placeholder, so a culture with a different separator produces something like
            // "03.2023".
            ManufacturedDate = DeviceInformation.ManufacturedDate.ToString("MM/yyyy");
        }

        //Gets the value of AnalyticsToggle
        public static bool IsAnalyticsToggleOn()
        {
            bool IsAnalyticsToggleOn = false;
            if (ConfigManager.GetInstance().IsAnalyticsEnabled())
            {
                IsAnalyticsToggleOn = true;
            }
            return IsAnalyticsToggleOn;
        }
    }
}
