/*
 * Decides whether the new-generation device rule applies by looking up the device's system ID in a
 * fixed list. DoesConsentRuleApply reads the product ID from DeviceInformation, and
 * ConsentRuleApplyHelper upper-cases it before the lookup, so callers can also test an ID
 * directly.
 */
using IXVEVO.SmartHealthLib;
using log4net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;

namespace IXVEVO.SmartHealth.Consent
{
    internal class NewGenDeviceRule : ConsentRule
    {
        private static readonly ILog LOG = log4net.LogManager.GetLogger(typeof(NewGenDeviceRule));

        public const string Gen10Name = "New generation devices";
       
        [JsonProperty("cutOffYear")]
        public int CutOffYear { get; private set; }

        [JsonProperty("systemIDs")]
        public List<string> SystemIDs { get; private set; }

        /// <summary>
        /// Sets the base rule's priority, name, id and consent model, then the list of system IDs
        /// that match.
        /// </summary>
        public NewGenDeviceRule() {
            priority = 9;
            name = Gen10Name;
            id = new Guid("88AEB400-8782-464B-AFF1-3AD656D4B6EE");
            consentModelForRule = ConsentModel.NewConsentModel;
            // Entries must stay upper case, because the lookup compares them with the upper-cased
            // input using exact string equality.
            SystemIDs = new List<string>()
            {
                "8ABC",
                "8ABD",
                "8B27",
                "8BA4",
                "8B5F",
                "8B86",
                "8B88",
                "8B8C",
                "8C10",
                "8B6E",
                "8B4C",
                "8B4D",
                "8B8F",
                "8B2F",
                "8BA5",
                "8B5C",
                "8B50",
                "8BA7",
                "8B2D",
                "8B78",
                "8B7C",
                "8B63",
                "8B33",
                "8B34",
                "8B35",
                "8BB8",
                "8B92",
                "8B41",
                "8BBA",
                "8BBB",
                "8B95",
                "8B75",
                "8B94",
                "8BEF"
            };
        }

        public bool ConsentRuleApplyHelper(string systemID)
        {
            try
            {
                // A null or empty ID returns false. "8abc" upper-cases to "8ABC" and matches, but
                // an ID with surrounding spaces does not, since nothing is trimmed.
                if(string.IsNullOrEmpty(systemID) || !SystemIDs.Contains(systemID.ToUpper()))
                    return false;

                   return true;
            }
            catch (System.Exception ex)
            {
                // Reached only if the lookup throws, for instance when SystemIDs was set to null
                // from JSON; the rule then does not apply.
                LOG.Error("Exception while checking if NewGenDevice rule applies: " + ex.Message);
                return false;
            }
        }

        public override bool DoesConsentRuleApply()
        {
            string systemID = DeviceInformation.GetProduct();

            return ConsentRuleApplyHelper(systemID);
        }
        public override void LoadExternalData(JObject data)
        {
            throw new NotImplementedException();
        }
    }
}
