/*
 * Collects three processing permission flags once, in the constructor: support opt-in, whether
 * entitlement checks are allowed, and whether threshold keys are present. The entitlement and
 * threshold lookups are wrapped so that a failure sets that flag to false instead of stopping
 * construction. The support opt-in lookup is not wrapped, so its exceptions escape the
 * constructor.
 */
using IXVEVO.SmartHealth.Consent;
using IXVEVO.SmartHealthLib;
using log4net;
using Microsoft.Win32;
using System;

namespace IXVEVO.SmartHealth.DeviceULR
{
    class ProcessingPermissions
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(ProcessingPermissions));

        public static string allowTechPulseEntitlements = @"HKEY_LOCAL_MACHINE\SOFTWARE\Policies\IXVEVO\Consent";

        public static string techPulseKey = "AllowTechpulseEntitlementChecks";

        public bool SupportOptin;

        public bool AllowTechpulseEntitlementChecks;

        public bool ThresholdKeysPresent;

        public ProcessingPermissions()
        {
            SupportOptin = getSupportOptin();

            try
            {
                // A ConsentManager setting forces true without reading the registry.
                if (ConsentManager.GetInstance().AllowTechpulseEntitlementCheckAlwaysTrue())
                {
                    LOG.Info("Flag to allow TP enetitlement check is set so setting value to true");
                    AllowTechpulseEntitlementChecks = true;
                }
                else
                {
                    // A missing policy key makes Registry.GetValue return null, so ToString throws
                    // and the catch sets false. A missing value returns the "" default, which also
                    // gives false. Only string text equal to "true", in any case, gives true, so a
                    // DWORD of 1 reads as "1" and gives false.
                    string registryValue = Registry.GetValue(allowTechPulseEntitlements, techPulseKey, "").ToString().ToLower();
                    AllowTechpulseEntitlementChecks = registryValue == "true";
                }
            }
            catch (Exception ex)
            {
                LOG.Debug("Exception in AllowTechpulseEntitlementChecks" + ex.Message);
                AllowTechpulseEntitlementChecks = false;
            }

            try
            {
                ThresholdKeysPresent = DeviceInformation.ThresholdKeyValue;
            }
            catch (Exception ex)
            {
                LOG.Debug("Exception in GetThresholdBiosKeyStatus" + ex.Message);
                ThresholdKeysPresent = false;
            }
        }

        public static bool getSupportOptin()
        {
            ConsentManager consentManager = new ConsentManager();
            bool isConsentProvided = consentManager.IsConsentProvided();
            LOG.Info("Support Opt In set by registry key.");
            return isConsentProvided;
        }
    }
}
