/*
 * Decides whether a device is covered by this new consent model rule, using its system ID, the
 * country code in its build ID and its dates. DoesConsentRuleApply gathers these from
 * DeviceInformation and passes them to ConsentRuleApplyHelper. The helper requires a listed system
 * ID, a non-empty build ID and a listed three-character country code taken from after the last
 * '#'. It then needs either a manufacture week from the serial at or after the first allowed year
 * and week, or a born-on date at or after the cutoff. The constructor fills every list and
 * threshold, and the JSON attributes let the same members be set from JSON instead.
 */
using IXVEVO.SmartHealthLib;
using log4net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;

namespace IXVEVO.SmartHealth.Consent
{
    internal class LatamDeviceRule : ConsentRule
    {
        private static readonly ILog LOG = log4net.LogManager.GetLogger(typeof(LatamDeviceRule));
        /// <summary>
        /// Exact layout that CutOffDate must follow for TryParseExact, for example
        /// "2022-11-01T00:00:00", where the quoted T is a literal.
        /// </summary>
        private const string DATETIME_FORMAT = "yyyy-MM-dd'T'HH:mm:ss";

        public const string LATAM_NAME = "Latam devices";

        [JsonProperty("countries")]
        public List<string> LatamCountryCodes { get; private set; }

        [JsonProperty("systemIDs")]
        public List<string> SystemIDs { get; private set; }
        [JsonProperty("cutoffDate")]
        public string CutOffDate { get; private set; }

        /// <summary>
        /// When JSON omits firstAllowedYear, Populate makes the deserializer assign 2022 from the
        /// DefaultValue attribute. firstAllowedWeek gets 45 the same way.
        /// </summary>
        [System.ComponentModel.DefaultValue(2022)]
        [JsonProperty(PropertyName = "firstAllowedYear", DefaultValueHandling = DefaultValueHandling.Populate)]
        public int FirstAllowedYear { get; private set; }

        [System.ComponentModel.DefaultValue(45)]
        [JsonProperty(PropertyName = "firstAllowedWeek", DefaultValueHandling = DefaultValueHandling.Populate)]
        public int FirstAllowedWeekOfYear { get; private set; }

        public LatamDeviceRule()
        {
            priority = 8;
            name = LATAM_NAME;
            id = new Guid("AEAAED84-F692-4978-897F-97EF2DAE4675");
            consentModelForRule = ConsentModel.NewConsentModel;
            // Compared case-sensitively against a code cut from the upper-cased build ID, so
            // entries must be upper case to ever match.
            LatamCountryCodes = new List<string>()
            {
                "A1Y",
                "ABM",
                "ACH",
                "AC4",
                "AC8",
                "AK4",
                "AKH",
                "BHR",
                "UUH"
            };

            // Matched against the upper-cased system ID with List.Contains, so entries must also
            // be upper case.
            SystemIDs = new List<string>()
            {
                "85F3",
                "881D",
                "85F5",
                "85F4",
                "881E",
                "899F",
                "87E0",
                "871A",
                "880D",
                "86F8",
                "86F0",
                "8719",
                "8768",
                "8846",
                "8861",
                "8ABE",
                "87DF",
                "8A73",
                "8A83",
                "888D",
                "880D",
                "8AB3",
                "8810",
                "880F",
                "871C",
                "871B",
                "880D",
                "8AB8",
                "8AB3",
                "8882",
                "8968",
                "8720",
                "87EA",
                "87ED",
                "8895",
                "880D",
                "8720",
                "871B",
                "871C"
            };
            CutOffDate = "2022-11-01T00:00:00";
            FirstAllowedYear = 2022;
            FirstAllowedWeekOfYear = 45;
        }

        /// <summary>
        /// The checks run cheapest first, and any failed check returns false. An exception, such as
        /// one from a too-short build ID, is logged and also yields false.
        /// </summary>
        public bool ConsentRuleApplyHelper(string systemID, string buildId, DateTime bod, HPSerialYearWeekDate mfgDate)
        {
            try
            {
                if (string.IsNullOrEmpty(systemID) || !SystemIDs.Contains(systemID.ToUpper()))
                    return false;

                if (string.IsNullOrEmpty(buildId))
                    return false;

                // With both dates missing, neither date path below could pass, so the device is
                // rejected before the build ID is parsed.
                if (bod == default(DateTime) && !HPSerialYearWeekDate.IsValidDate(mfgDate))
                    return false;

                // Takes three characters starting two past the last '#': in "X#1A1Y" the '#' is at
                // index 1, so characters 3 to 5 give "A1Y". Without any '#', LastIndexOf gives -1
                // and the cut starts at index 1. Too few characters throws
                // ArgumentOutOfRangeException.
                string countryCodeFromBuildId = buildId.ToUpper().Substring(buildId.LastIndexOf('#') + 2, 3);

                if (!LatamCountryCodes.Contains(countryCodeFromBuildId))
                {
                    return false;
                }

                // A qualifying manufacture week decides the result even when the born-on date is
                // missing or earlier than the cutoff.
                if (DoesRuleApplyViaManufacturedDate(mfgDate))
                {
                    return true;
                }

                if (bod == default(DateTime))
                    return false;

                DateTime cutoffDateTime;
                DateTime.TryParseExact(CutOffDate, DATETIME_FORMAT, null, DateTimeStyles.None, out cutoffDateTime);

                // A born-on date exactly at the cutoff passes, because only strictly earlier dates
                // are rejected.
                if (bod < cutoffDateTime)
                {
                    return false;
                }

                return true;
            }
            catch (System.Exception ex)
            {
                LOG.Error("Exception while checking if LATAM rule applies: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Expands the serial's year value: 8 or more maps to 2010 onward, lower values to 2020
        /// onward. Year 2 week 45 gives 2022 and passes, and so does week 46. Year 2 week 44 fails,
        /// year 3 passes in any week, and year 9 gives 2019 and fails.
        /// </summary>
        public bool DoesRuleApplyViaManufacturedDate(HPSerialYearWeekDate serialYearWeekDate)
        {
            if (!HPSerialYearWeekDate.IsValidDate(serialYearWeekDate))
                return false;

            int year = (serialYearWeekDate.Year >= 8) ? serialYearWeekDate.Year + 2010 : serialYearWeekDate.Year + 2020;
            return year > this.FirstAllowedYear || 
                   (year == this.FirstAllowedYear && serialYearWeekDate.WeekOfYear >= this.FirstAllowedWeekOfYear);
        }

        public override bool DoesConsentRuleApply()
        {
            string systemID = DeviceInformation.GetProduct();
            string buildId = DeviceInformation.GetBuildId();
            DateTime bod = DeviceInformation.BornOnDate;
            DateTime mdod = DeviceInformation.ManufacturedDate;
            HPSerialYearWeekDate hpMfgDate = DeviceInformation.HPManufacturedDateFromSerial;

            return ConsentRuleApplyHelper(systemID, buildId, bod, hpMfgDate);
        }
        public override void LoadExternalData(JObject data)
        {
            throw new NotImplementedException();
        }        
    }
}
