/*
 * Builds the unit header that precedes a batch of analytics events. Default gathers library
 * identity, consent details, an installation id and device data read through the Windows
 * SystemSupportInfo API. Json.NET writes each property under the short key in its JsonProperty
 * attribute. Several values are fixed literals rather than read from the machine. The SKU is read
 * separately for ProductID and ProductIDSuffix, and the two split it at the first '#'.
 */
using System;
using System.Reflection;
using Windows.System.Profile.SystemManufacturers;
using IXVEVO.Analytics.Consent;
using Newtonsoft.Json;

namespace IXVEVO.Analytics.Helpers.WebEmitter
{
    internal class UnitHeader
    {
        /// <summary>
        /// Each call stamps the local time and a fresh CollectionID, so two headers built for the
        /// same consent still differ.
        /// </summary>
        public static UnitHeader Default(ConsentObject consentRecord)
        {
            UnitHeader unitHeader = new UnitHeader();

            unitHeader.UnitClassVersion = "5.0";
            unitHeader.DateTime = System.DateTime.Now;
            unitHeader.SerialNumber = GetSerialNumber(consentRecord.ConsentSource);
            unitHeader.ProductID = GetProductIDPrefix();
            unitHeader.Uuid = GetUUID();
            unitHeader.EventCountryCode = GetCountryCode();
            unitHeader.DataProviderName = "HPAnalyticsClientLib";
            // Taken from the assembly holding this class, so it tracks the library build rather
            // than the host application.
            unitHeader.DataProviderVersion = typeof(UnitHeader).GetTypeInfo().Assembly.GetName().Version.ToString();
            unitHeader.AccountName = "HPALib";
            // The installation UUID is loaded by consent source. AppID below is filled from the
            // same lookup, so both fields carry one value.
            unitHeader.ActiveHealthID = AppInstallationUuidHelper.LoadViaAppName(consentRecord.ConsentSource).InstallationUuid.ToString();
            unitHeader.Model = GetModel();
            unitHeader.Manufacturer = GetManufacturer();
            unitHeader.PlatformID = GetPlatformID();
            // A new GUID in its default hyphenated form, upper-cased.
            unitHeader.CollectionID = Guid.NewGuid().ToString().ToUpper();
            unitHeader.ConsentId = consentRecord.ConsentId;
            unitHeader.ConsentDataSource = consentRecord.ConsentSource;
            // Fixed to "Individual"; the consent record's tenant is not used here.
            unitHeader.TenantID = "Individual";
            // The raw permission bits as an unsigned value, unlike DeviceConsentDataClass, which
            // casts them to int.
            unitHeader.PrivacyUsage = consentRecord.ProcessingPermissions.GetBits();
            unitHeader.ProductIDSuffix = GetProductIDSuffix();
            unitHeader.UnitChannel = "";
            unitHeader.AppID = AppInstallationUuidHelper.LoadViaAppName(consentRecord.ConsentSource).InstallationUuid.ToString();
            return unitHeader;
        }

        private static string GetUUID()
        {
            return "unknown";
        }

        public static string GetSerialNumber(string consentSource)
        {
            return "unknown"; 
        }

        public static string GetCountryCode()
        {
            return "ZZ";
        }

        private static string GetPlatformID()
        {
            return "unknown";
        }

        private static string GetManufacturer()
        {
            // Manufacturer and model come straight from the OS device info, with no fallback for
            // an empty value.
            return SystemSupportInfo.LocalDeviceInfo.SystemManufacturer;
        }

        private static string GetModel()
        {
            return SystemSupportInfo.LocalDeviceInfo.SystemProductName;
        }

        private static string GetProductIDSuffix()
        {
            string prodId = GetFullProductID();

            // Keeps the '#' itself, so "ABC#XYZ" gives "#XYZ". A SKU with no '#' is returned
            // whole, which makes prefix and suffix the same string.
            prodId = prodId.IndexOf('#') < 0 ? prodId : prodId.Substring(prodId.IndexOf('#'));

            // Only an empty result becomes "Unknown"; the prefix has no such fallback and stays
            // empty.
            return prodId == string.Empty ? "Unknown" : prodId;
        }

        private static string GetProductIDPrefix()
        {
            string prodId = GetFullProductID();

            // Takes everything before the first '#': "ABC#XYZ" gives "ABC", and "#XYZ" gives an
            // empty prefix.
            if (prodId.IndexOf('#') >= 0)
            {
                return prodId.Substring(0, prodId.IndexOf('#'));
            }

            return prodId;            
        }

        public static string GetFullProductID()
        {
            return SystemSupportInfo.LocalDeviceInfo.SystemSku;
        }

        /// <summary>
        /// Internal, yet still written, because Json.NET serializes non-public properties that
        /// carry JsonProperty.
        /// </summary>
        [JsonProperty("V")]
        internal string UnitClassVersion
        {
            get;
            set;
        }

        /// <summary>
        /// Written through the custom converter as local time with no zone, in the compact
        /// yyyyMMdd'T'HHmmss form.
        /// </summary>
        [JsonProperty("DT")]
        [JsonConverter(typeof(TouchpointAnalyticsClientDateTimeConverter))]
        public DateTime DateTime
        {
            get;
            set;
        }

        [JsonProperty("3")]
        public string SerialNumber
        {
            get;
            set;
        }

        [JsonProperty("4")]
        public string ProductID
        {
            get;
            set;
        }

        [JsonProperty("5")]
        public string Uuid
        {
            get;
            set;
        }

        [JsonProperty("6")]
        public string EventCountryCode
        {
            get;
            set;
        }

        [JsonProperty("7")]
        public string DataProviderName
        {
            get;
            set;
        }

        [JsonProperty("8")]
        public string DataProviderVersion
        {
            get;
            set;
        }

        [JsonProperty("9")]
        public string AccountName
        {
            get;
            set;
        }

        [JsonProperty("10")]
        public string ActiveHealthID
        {
            get;
            set;
        }

        [JsonProperty("11")]
        public string Model
        {
            get;
            set;
        }

        [JsonProperty("12")]
        public string Manufacturer
        {
            get;
            set;
        }

        [JsonProperty("13")]
        public string PlatformID
        {
            get;
            set;
        }

        [JsonProperty("14")]
        public string CollectionID
        {
            get;
            set;
        }

        [JsonProperty("15")]
        public string ConsentId
        {
            get;
            set;
        }

        [JsonProperty("16")]
        public string ConsentDataSource
        {
            get;
            set;
        }

        [JsonProperty("17")]
        public string TenantID
        {
            get;
            set;
        }

        [JsonProperty("18")]
        public uint PrivacyUsage
        {
            get;
            set;
        }

        [JsonProperty("19")]
        public string ProductIDSuffix
        {
            get;
            set;
        }

        [JsonProperty("20")]
        public string UnitChannel
        {
            get;
            set;
        }

        [JsonProperty("21")]
        public string AppID
        {
            get;
            set;
        }
    }
}
