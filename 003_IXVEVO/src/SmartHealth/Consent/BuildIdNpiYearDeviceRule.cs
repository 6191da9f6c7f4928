/*
 * Decides whether a device falls under the new consent model by reading the first two characters
 * of its build ID as a number and comparing it with a minimum year, 23 unless another is given.
 * DoesConsentRuleApply fetches the build ID and rejects an empty ID or a non-numeric prefix. It
 * then hands the number to ConsentRuleApplyHelper, which callers can also use directly with a
 * known value.
 */
using IXVEVO.SmartHealthLib;
using log4net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.ComponentModel;

namespace IXVEVO.SmartHealth.Consent
{
    /// <summary>
    /// JSON shape that pairs a minimum year with a chassis type, read from the minYear and
    /// chassisType keys.
    /// </summary>
    class BuildIDGroupings
    {
        [DefaultValue(23)]
        [JsonProperty("minYear")]
        public int Minyear { get; set; }

        [JsonProperty("chassisType")]
        public int ChassisType { get; set; }
    }
    internal class BuildIdNpiYearDeviceRule : ConsentRule
    {
        private static readonly ILog LOG = log4net.LogManager.GetLogger(typeof(BuildIdNpiYearDeviceRule));
        private const string DATETIME_FORMAT = "yyyy-MM-dd'T'HH:mm:ss";

        public const string BUILDIDNPIYEARNAME = "BuildIdNPIYear";

        
        [JsonProperty("minYear")]
        [System.ComponentModel.DefaultValue(23)]
        public int Minyear { get; private set; }
               
        public BuildIdNpiYearDeviceRule() : this(23) { }

        /// <summary>
        /// Sets the base rule's priority, name, id and consent model, then the threshold that
        /// ConsentRuleApplyHelper compares against.
        /// </summary>
        public BuildIdNpiYearDeviceRule(int minYear)
        {
            priority = 6;
            name = BUILDIDNPIYEARNAME;
            id = new Guid("04ACE8F1-A997-4454-A292-4DE89A99622A");
            consentModelForRule = ConsentModel.NewConsentModel;
            Minyear = minYear;
        }

        public bool ConsentRuleApplyHelper(int buildIdNPIYear)
        {
            try
            {
                // The test is inclusive: with the default minimum, a prefix of 23 passes and 22
                // does not.
                if (buildIdNPIYear >= Minyear)
                    return true;
            }
            catch (System.Exception ex)
            {
                LOG.Error("Exception while checking if buildid rule applies: " + ex.Message);
            }
            return false;
        }

        public override bool DoesConsentRuleApply()
        {
            string buildId = DeviceInformation.GetBuildId();

            if (string.IsNullOrEmpty(buildId))
            {
                LOG.Debug("Could not get valid Build ID");
                return false;
            }

            int buildIdNPIYear;
            // A build ID starting "23..." parses to 23, while one starting "A3..." fails the parse
            // and the rule does not apply.
            if (!int.TryParse(buildId.Substring(0,2), out buildIdNPIYear))
            {
                LOG.Debug("Could not get valid Build ID NPI Year");
                return false;
            }

            return ConsentRuleApplyHelper(buildIdNPIYear);
        }
        public override void LoadExternalData(JObject data)
        {
            throw new NotImplementedException();
        }
    }
}
