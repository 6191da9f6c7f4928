/*
 * Builds a device-consent record from a ConsentObject, copying its details into properties tagged
 * with short DataClassFieldInfo keys. The record time is the local clock at construction. The
 * consent's own timestamp goes separately into ConsentTimestamp.
 */
using System;
using IXVEVO.Analytics.Consent;
using IXVEVO.Analytics.DataClass;

namespace IXVEVO.Analytics.Helpers.WebEmitter
{
    [DataClassInfo(Name = "DeviceConsent", Id = "7.51", Version = "1.0")]
    internal class DeviceConsentDataClass : BaseDataClass
    {
        /// <summary>
        /// consentRecord, its PrivacyDocuments and its ProcessingPermissions must all be non-null,
        /// since each is dereferenced here.
        /// </summary>
        public DeviceConsentDataClass(ConsentObject consentRecord)
        {
            DateTime = DateTime.Now;
            ConsentId = consentRecord.ConsentId;
            ConsentTimestamp = consentRecord.Timestamp;
            CountryCode = consentRecord.CountryCode;
            Managed = consentRecord.Managed;
            TenantId = consentRecord.Tenant;
            ConsentSource = consentRecord.ConsentSource;
            PrivacyUrl = consentRecord.PrivacyDocuments.PrivacyDocumentURL;
            TelemetryUrl = consentRecord.PrivacyDocuments.TelemetryDocumentURL;
            WarrantyUrl = consentRecord.PrivacyDocuments.WarrantyDocumentURL;
            // Document versions are not taken from the consent record and are always the literal
            // "Unknown".
            PrivacyVer = "Unknown";
            TelemetryVer = "Unknown";
            WarrantyVer = "Unknown";
            // GetBits is cast to int without a checked context, so bit patterns above int.MaxValue
            // wrap to negative values; for example, 0x80000001 becomes -2147483647.
            UsagePermissions = (int)consentRecord.ProcessingPermissions.GetBits();
            ConsentScope = consentRecord.ConsentScope;
        }

        /// <summary>
        /// Fixed at 1 for every instance and read-only.
        /// </summary>
        [DataClassFieldInfo("I")]
        public int Instance => 1;

        [DataClassFieldInfo("1")]
        public string ConsentId { get; set; }

        [DataClassFieldInfo("2")]
        public DateTime ConsentTimestamp { get; set; }

        [DataClassFieldInfo("3")]
        public string CountryCode { get; set; }

        [DataClassFieldInfo("4")]
        public bool Managed { get; set; }

        [DataClassFieldInfo("5")]
        public string TenantId { get; set; }

        [DataClassFieldInfo("6")]
        public string ConsentSource { get; set; }

        [DataClassFieldInfo("7")]
        public string PrivacyUrl { get; set; }

        [DataClassFieldInfo("8")]
        public string TelemetryUrl { get; set; }

        [DataClassFieldInfo("9")]
        public string WarrantyUrl { get; set; }

        [DataClassFieldInfo("10")]
        public string PrivacyVer { get; set; }

        [DataClassFieldInfo("11")]
        public string TelemetryVer { get; set; }

        [DataClassFieldInfo("12")]
        public string WarrantyVer { get; set; }

        [DataClassFieldInfo("13")]
        public int UsagePermissions { get; set; }

        [DataClassFieldInfo("14")]
        public string ConsentScope { get; set; }
    }
}
