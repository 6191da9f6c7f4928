/*
 * Base for consent rules that the engine sorts by Priority and checks in turn. Each subclass
 * decides through DoesConsentRuleApply whether the device matches and reports the model it stands
 * for.
 */
using System;
using IXVEVO.SmartHealthLib.Utils;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using IXVEVO.SmartHealth.ConfigManifest;
using IXVEVO.SmartHealthLib;

namespace IXVEVO.SmartHealth.Consent
{
    internal abstract class ConsentRule
    {
        // Should not be accessed directly, case by case basis.
        protected ConsentModel consentModelForRule;
        protected string name;
        /// <summary>
        /// Read from the JSON priority field, and the engine evaluates lower numbers first.
        /// </summary>
        [JsonProperty("priority")]
        protected int priority;
        private bool enabled = true;
        protected Guid id;

        // Mandatory members
        public ConsentModel ConsentModelForRule { get { return consentModelForRule; } }
        public string Name { get { return name; } }
        public int Priority { get { return priority; } }
        public bool IsEnabled { get { return enabled; } }
        public Guid ID { get { return id; } }

        public abstract bool DoesConsentRuleApply();

        public abstract void LoadExternalData(JObject data);
    }
}
