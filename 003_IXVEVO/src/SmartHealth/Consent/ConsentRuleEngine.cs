/*
 * Chooses a consent model for the device by loading rules from the config, ordering them by
 * priority and returning the model of the first enabled rule that applies, or a default model when
 * none does. The constructor loads rules at once, so the config is read at construction, and
 * UpdateDefaultConsentModel must come after it to override the default that LoadRules derived.
 * Each decision is also written as the ConsentRule value under the consent policy registry key,
 * and the matched rule's name is kept for LastDeterminedRuleName.
 */
using IXVEVO.SmartHealth.ConfigManifest;
using IXVEVO.SmartHealthLib;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;

namespace IXVEVO.SmartHealth.Consent
{
    internal class ConsentRuleEngine
    {
        private static readonly log4net.ILog LOG = log4net.LogManager.GetLogger(typeof(ConsentRuleEngine));
        private bool consoleOutput = false;
        private List<ConsentRule> ruleList = new List<ConsentRule>();
        /// <summary>
        /// Unknown until DetermineConsentModelForDevice runs.
        /// </summary>
        private ConsentModel consentModel = ConsentModel.Unknown;
        private string lastDeterminedRule = string.Empty;
        private ConsentModel defaultConsentModel = ConsentModel.OldConsentModel;

        public ConsentRuleEngine(bool alsoConsoleOutput = false, bool localDataOnly = false)
        {
            consoleOutput = alsoConsoleOutput;
            LoadRules(localDataOnly);
        }

        /// <summary>
        /// Rebuilds the list from scratch, so calling it again drops earlier rules. localDataOnly
        /// picks a local config load over one that may fetch an update.
        /// </summary>
        public void LoadRules(bool localDataOnly = false)
        {
            ruleList = new List<ConsentRule>();
            var cm = ConfigManager.GetInstance();
            if (localDataOnly)
            {
                cm.LoadLocalData();
            }
            else
            {
                cm.LoadDataWithUpdateIfAvailable();
            }
            var factory = new DeviceFactory();

            // Any non-empty value other than OldStyle makes the new model the default, while an
            // empty or missing value selects the old one.
            if (!string.IsNullOrEmpty(cm.ManifestObject.Configuration.DefaultConsentBehavior))
            {
                defaultConsentModel = cm.ManifestObject.Configuration.DefaultConsentBehavior == "OldStyle" ? ConsentModel.OldConsentModel : ConsentModel.NewConsentModel;
            }
            else
            {
                defaultConsentModel = ConsentModel.OldConsentModel;
            }

            // The BuildIdNPIYear rule is added unless a control with that name is present and
            // disabled.
            bool doBuildIdNpiYearCheck = true;
            foreach (ConsentRuleControl crc in cm.ManifestObject.Configuration.ConsentRuleControlList)
            {
                try
                {
                    // Controls are matched by exact name, and unmatched names are ignored. A
                    // matching control listed twice adds its rule twice.
                    if (crc.Name == "Old consent model devices" && crc.IsEnabled)
                    {
                        LOG.Info("Loading rules for Old consent model devices");
                        ruleList.Add(factory.Create(DeviceType.OldDevice));
                    }

                    if (crc.Name == "Latam devices" && crc.IsEnabled)
                    {
                        LOG.Info("Loading rules for Latam devices");
                        ruleList.Add(factory.Create(DeviceType.LatmDevice));
                    }

                    if (crc.Name == "NewGenDeviceRule" && crc.IsEnabled)
                    {
                        LOG.Info("Loading rules for New Gen devices");
                        ruleList.Add(factory.Create(DeviceType.NewDevice));
                    }

                    if (crc.Name == "BuildIdNPIYear" && !crc.IsEnabled)
                    {
                        doBuildIdNpiYearCheck = false;
                        LOG.Info("Disabling loading rules for BuildIdNPIYear devices");
                    }
                }
                catch (Exception)
                {
                    // A factory failure, such as a missing config section, skips only that
                    // control's rule. Note that List.Sort below is not stable, so rules with equal
                    // priority have no guaranteed order.
                    LOG.Info("Unable to load rules for Loading rules for " + crc.Name);
                }
            }

            try
            {
                if (doBuildIdNpiYearCheck)
                {
                    LOG.Info("Loading rules for BuildIdNPIYear devices");
                    ruleList.Add(factory.Create(DeviceType.BuildIDNPIYear));
                }
            }
            catch (Exception)
            {
                LOG.Info("Unable to load rules for BuildIdNPIYear devices");
            }

            // Sorting by priority. Smaller number has greater priority
            ruleList.Sort((a, b) => a.Priority.CompareTo(b.Priority));
        }

        public ConsentModel LastDeterminedConsentMode { get { return consentModel; } }

        public string LastDeterminedRuleName { get { return lastDeterminedRule; } }

        public ConsentModel DefaultConsentModel { get { return defaultConsentModel; } }

        /// <summary>
        /// Overrides the default set by LoadRules and affects only later calls to
        /// DetermineConsentModelForDevice.
        /// </summary>
        public void UpdateDefaultConsentModel(ConsentModel newDefaultModel)
        {
            this.defaultConsentModel = newDefaultModel;
        }

        /// <summary>
        /// Stops at the first rule in priority order that is enabled and applies. For example, with
        /// rules of priority 1 and 5 where only the second applies, the second rule's model and
        /// name are recorded and returned.
        /// </summary>
        public ConsentModel DetermineConsentModelForDevice(bool forceEvalAll = false)
        {
            foreach (ConsentRule rule in ruleList)
            {
                if (consoleOutput)
                {
                    Console.WriteLine("Evaluating consent rule " + rule.Name);
                }

                LOG.Info("Evaluating consent rule " + rule.Name);
                // IsEnabled is tested first, so a disabled rule's DoesConsentRuleApply is never
                // called.
                if (rule.IsEnabled && rule.DoesConsentRuleApply())
                {
                    this.lastDeterminedRule = rule.Name;
                    this.consentModel = rule.ConsentModelForRule;
                    LOG.Info(rule.ConsentModelForRule.ToString() + " Consent Model is being used");
                    if (consoleOutput)
                    {
                        Console.WriteLine(rule.ConsentModelForRule.ToString() + " Consent Model is being used");
                    }
                    try
                    {
                        // CreateSubKey opens or creates the key for writing. A failure is only
                        // logged and does not change the returned model.
                        using (var rk = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Policies\IXVEVO\Consent", true))
                        {
                            rk.SetValue("ConsentRule", rule.ConsentModelForRule.ToString());
                        }
                    }
                    catch (Exception ex)
                    {
                        LOG.Warn("Could not write registry data ConsentRule.");
                        LOG.Warn(ex.Message);
                    }
                    return rule.ConsentModelForRule;
                }
            }

            // With no match the name is cleared, so LastDeterminedRuleName reads empty.
            this.lastDeterminedRule = string.Empty;
            this.consentModel = this.DefaultConsentModel;
            LOG.Info("No applicable rules for this device.");
            LOG.Info("Device will apply default behavior: " + this.DefaultConsentModel.ToString());
            if (consoleOutput)
            {
                Console.WriteLine("Device will apply default behavior: " + this.DefaultConsentModel.ToString());
            }

            try
            {
                using (var rk = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Policies\IXVEVO\Consent", true))
                {
                    rk.SetValue("ConsentRule", this.DefaultConsentModel.ToString());
                }
            }
            catch (Exception ex)
            {
                LOG.Warn("Could not write registry data ConsentRule.");
                LOG.Warn(ex.Message);
            }

            return this.DefaultConsentModel;
        }
    }
}
