/*
 * Consent rule that selects ConsentModel.OldConsentModel for devices whose product ID appears in a
 * fixed list. The constructor sets the base rule's priority, name, id and model and fills
 * SystemIDs. DoesConsentRuleApply gets the product ID from DeviceInformation.GetProduct and hands
 * it to ConsentRuleApplyHelper for the lookup.
 */
using System;
using System.Collections.Generic;
using IXVEVO.SmartHealth.Consent;
using IXVEVO.SmartHealthLib;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;


namespace IXVEVO.SmartHealth.Consent
{
    class OldConsentModelDevices : ConsentRule
    {
        private static readonly log4net.ILog LOG = log4net.LogManager.GetLogger(typeof(OldConsentModelDevices));
        // List of system IDs for which the old consent model applies - LATM

        [JsonProperty("systemIDs")]
        public List<string> SystemIDs { get; private set; }

        /// <summary>
        /// Sets the fields inherited from ConsentRule. Every entry in SystemIDs is upper case, and
        /// the upper-casing in ConsentRuleApplyHelper depends on that.
        /// </summary>
        public OldConsentModelDevices()
        {
            base.priority = 10;
            base.name = "Old consent model devices";
            base.id = new Guid("AE7530EF-A12C-423A-B910-C6F301F5E724");
            base.consentModelForRule = ConsentModel.OldConsentModel;
            SystemIDs = new List<string>()
            {
                "870D",
                "8716",
                "8720",
                "87EA",
                "880D",
                "8846",
                "8847",
                "8861",
                "8864",
                "886D",
                "8870",
                "8873",
                "887D",
                "8881",
                "8882",
                "8883",
                "8884",
                "8886",
                "888D",
                "8890",
                "8892",
                "8895",
                "889C",
                "889F",
                "88A0",
                "88AA",
                "88BE",
                "88BF",
                "88C0",
                "88C1",
                "894D",
                "894E",
                "894F",
                "8950",
                "8951",
                "8952",
                "8953",
                "8954",
                "8955",
                "8957",
                "8958",
                "8959",
                "895C",
                "895D",
                "895E",
                "895F",
                "8961",
                "8962",
                "8968",
                "896D",
                "896E",
                "8977",
                "8978",
                "897A",
                "897B",
                "897C",
                "897F",
                "8990",
                "89AF",
                "89B0",
                "89B1",
                "89B2",
                "89C0",
                "89C3",
                "89C6",
                "89C9",
                "89D2",
                "89ED",
                "8A05"
            };
        }

        void LoadSBIDListFromConfig()
        {
            JObject consentManifest = ConfigManager.GetInstance().GetJsonObject();
            JToken SBIDJTokenList = consentManifest.SelectToken("SmartHealth.Configuration.Consent.Latm");
        }

        /// <summary>
        /// Returns true only for a non-empty ID whose upper-case form is in SystemIDs. For example,
        /// "870d" matches "870D", while null, "" or an ID with surrounding spaces returns false.
        /// ToUpper uses the current culture. An exception, such as one from a null SystemIDs, is
        /// logged and counts as the rule not applying.
        /// </summary>
        public bool ConsentRuleApplyHelper(string systemID)
        {
            try
            {
                if (string.IsNullOrEmpty(systemID) || !SystemIDs.Contains(systemID.ToUpper()))
                {
                    return false;
                }
                else
                {
                    return true;
                }
            }
            catch (Exception ex)
            {
                LOG.Error("Exception while checking if Old Consent rule applies: " + ex.Message);
                return false; // consent rule does not apply
            }
        }

        /// <summary>
        /// Reads the product ID on every call, so the answer follows whatever
        /// DeviceInformation.GetProduct returns at that moment.
        /// </summary>
        public override bool DoesConsentRuleApply()
        {
            string systemID = DeviceInformation.GetProduct();
            return ConsentRuleApplyHelper(systemID);
        }

        public override void LoadExternalData(JObject data)
        {
        }
    }
}
