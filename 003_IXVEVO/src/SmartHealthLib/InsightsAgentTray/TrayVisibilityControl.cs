using IXVEVO.SmartHealthLib.Enums;
using IXVEVO.SmartHealthLib.Utils;
using log4net;
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;

namespace IXVEVO.SmartHealthLib.InsightsAgentTray
{
    /// <summary>
    /// Decides from subscription entitlements whether the tray should hand over, and reads or
    /// writes the transition flag recording that decision.
    /// </summary>
    class TrayVisibilityControl
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(TrayVisibilityControl));
        /// <summary>
        /// Wrapper function to check if device token entitlements allow tray to run.
        /// </summary>
        /// <param name="tokenEntitlements"> Device token entitlements </param>
        /// <returns></returns>
        public static bool ShouldSetTransitionFlag(List<string> tokenEntitlements)
        {
            var currentEntitlements = GetDeviceEntitlements();
            return ShouldSetTransitionFlag(tokenEntitlements, currentEntitlements);
        }

        /// <summary>
        /// This function will check if device token entitlements require the tray transition flag to be set.
        /// </summary>
        /// <param name="tokenEntitlements"> List of service entitlements present in token</param>
        /// <returns></returns>
        public static bool ShouldSetTransitionFlag(List<string> tokenEntitlements, List<string> currentEntitlements)
        {
            // Both lists are enumerated without a null check here, so a null list throws when QA
            // logging is on.
            if (DeviceInformation.IsQALoggingToggleON())
            {
                LOG.Debug("Current device entitlements:");
                foreach (var entitlement in currentEntitlements)
                {
                    LOG.Debug(entitlement);
                }
                LOG.Debug("Token entitlements:");
                foreach (var entitlement in tokenEntitlements)
                {
                    LOG.Debug(entitlement);
                }
            }


            // Telemetry for both entitlement sources is recorded before any early return, so it is
            // written even when the method returns false.
            if (currentEntitlements != null && currentEntitlements.Any(entlmnt => entlmnt.Equals(ConsentStatus.ActiveCare.ToString(), StringComparison.OrdinalIgnoreCase)))
            {
                HelperFunctionsLib.SetTelemetryStatus("DeviceACEntitlement", true);
            }
            else
            {
                HelperFunctionsLib.SetTelemetryStatus("DeviceACEntitlement", false);
            }

            if (tokenEntitlements != null && tokenEntitlements.Any(entlmnt => entlmnt.Equals(ConsentStatus.ActiveCare.ToString(), StringComparison.OrdinalIgnoreCase)))
            {
                HelperFunctionsLib.SetTelemetryStatus("TokenACEntitlement", true);
            }
            else
            {
                HelperFunctionsLib.SetTelemetryStatus("TokenACEntitlement", false);
            }

            //If token has no entitlements, no need to execute this logic, no transition flag would be set.
            if (tokenEntitlements.Count == 0)
            {
                // Empty token entitlements return false before the device list is examined; a null
                // token list throws on the Count check instead.
                return false;
            }

            //If device has no value for Entitlement key it's not enrolled in any service, transition control should not be needed.
            //Or if device already migrated to non-SSSOnly(no matter if device enrolled into SmartSupport or not).
            if (currentEntitlements.Count == 0 || (currentEntitlements.Count == 1 && currentEntitlements.Contains("Smart Support")))
            {
                //If token entitlements equal SmartSupport, then transition control should be applied.
                //i.e. from TPMUWP(device migrating into SS), NonManagedServicePlatform(enrolling into SS), VPROEnterpriseService(DCM with one of variations of SS only)
                //If token entitlements contain SmartSupport, but token contains multiple entitlements, then transition control is not necessary since migrating to non-ss only.
                if (!tokenEntitlements.Contains("Smart Support") || ((tokenEntitlements.Contains("Smart Support")) && (tokenEntitlements.Count > 1)))
                {
                    // Reached when the device has no entitlements or only Smart Support, and the
                    // token adds anything other than Smart Support alone. For example device []
                    // with token [Smart Support, ActiveCare] returns true, while token [Smart
                    // Support] falls through.
                    LOG.Debug("Device will enroll or change into non-SmartSupport service.");
                    return true;
                }
            }
            
            //Meaning current device enrollment is not equal to SmartSupport or (current device enrollment is SmartSupport and it has more than 1 entitlement)
            if (!currentEntitlements.Contains("Smart Support") || (currentEntitlements.Contains("Smart Support")) && (currentEntitlements.Count > 1))
            {
                // With an empty device list this test is also true, so a non-empty token always
                // yields true for an unenrolled device, even when the branch above did not return.
                LOG.Debug("Device already enrolled into non-SmartSupport service.");
                return true;
            }

            // Only reached when the device list is exactly [Smart Support].
            return false;
        }

        /// <summary>
        /// Will return the list for services registered for the device. 
        /// TPMUWP can be registered for SS and/or AC, NonManagedServicePlatform can be registered for SS only and VPROEnterpriseService can be registered for SS, SS+IXVEVO Secure Business Services and/or AC.
        /// </summary>
        /// <returns></returns>
        public static List<string> GetDeviceEntitlements()
        {
            try
            {
                using (RegistryKey HpTpmRegistryPath = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Policies\\MellaDor\\IXVEVO Touchpoint Manager"))
                {
                    if (HpTpmRegistryPath != null)
                    {
                        object RegValue = HpTpmRegistryPath.GetValue("DeviceEntitlement");
                        if (RegValue != null)
                        {
                            // The value is comma-separated; entries are trimmed so "Smart Support,
                            // ActiveCare" compares equal to the exact strings tested above. Empty
                            // entries are kept, so an empty value gives a one-element list.
                            return RegValue.ToString().Split(',').Select(s => s.Trim()).ToList();
                        }
                    }
                }
            }
            catch (Exception e)
            {
                LOG.Error("Failed to read DeviceEntitlement. Exception " + e.Message);
            }
            // A missing key, a missing value or a read failure all give an empty list, which
            // callers treat as not enrolled.
            return new List<string>();
        }

        public static bool SetTransitionFlag()
        {
            try
            {
                Registry.SetValue(Constants.SHPoliciesRegistryPath, Constants.TRAY_TRANSITION_FLAG,
                    "True", RegistryValueKind.String);
                LOG.Info($"Tray transition flag set to True.");
                return true;
            }
            catch (Exception e)
            {
                LOG.Error($"Failed to set transition flag. Exception {e.Message}");
                return false;
            }
        }

        public static bool IsTransitionFlagSet()
        {
            try
            {
                var registryValue = Registry.GetValue(Constants.SHPoliciesRegistryPath, Constants.TRAY_TRANSITION_FLAG, "");
                // Comparison ignores case. A missing value reads as the default empty string and
                // counts as not set; a missing key makes GetValue return null, and the resulting
                // exception is caught and also reported as not set.
                return registryValue.ToString().ToLower() == "true";
            }
            catch (Exception e)
            {
                LOG.Error($"Failed to read transition flag. Exception {e.Message}");
                return false;
            }
        }

        public static bool IsTrayVisibilityControlEnabled()
        {
            try
            {
                // Any missing node or non-boolean value throws and is caught, so the feature
                // defaults to disabled.
                return (bool)ConfigManager.GetInstance().GetJsonObject()["SmartHealth"]["Configuration"]["EnableSmartTrayTransitionControl"];
            }
            catch
            {
                LOG.Debug("Could not find EnableSmartTrayTransitionControl config value");
            }

            return false;
        }

    }
}
