using hptpsmarthealth.Utils;
using IXVEVO.SmartHealthLib.Enums;
using IXVEVO.SmartHealthSupportTelemetry;
using System;
using System.Collections.Generic;

namespace IXVEVO.SmartHealthLib.Utils
{
    /// <summary>
    /// Which build is running, the platform a hardware ID stands for, and support telemetry steps.
    /// </summary>
    internal static class HelperFunctionsLib
    {
        /// <summary>
        /// Hardware IDs of the platform device (Win32_PNPEntity "IXVEVO Application Enabling
        /// Services") and the platform each identifies.
        /// </summary>
        private static readonly Dictionary<string, SupportedPlatformTypes> PlatformHardwareIds = new Dictionary<string, SupportedPlatformTypes>(StringComparer.OrdinalIgnoreCase)
        {
            { @"ACPI\VEN_IXV&DEV_0001", SupportedPlatformTypes.Consumer },
            { @"ACPI\VEN_IXV&DEV_0002", SupportedPlatformTypes.Subscription },
            { @"ACPI\VEN_IXV&DEV_0003", SupportedPlatformTypes.Commercial }
        };

        /// <summary>
        /// True when running as the services-scan build, i.e. under any name other than
        /// hptpsmarthealth.exe (HelperFunctions names the service the same way).
        /// </summary>
        public static bool IsDriver()
        {
            return HelperFunctions.GetServiceScanServiceName() == HelperFunctions.SERVICE_NAME_SERVICES_SCAN;
        }

        public static SupportedPlatformTypes GetPlatformType(string hwid)
        {
            if (hwid != null && PlatformHardwareIds.TryGetValue(hwid.Trim(), out SupportedPlatformTypes platform))
            {
                return platform;
            }
            return SupportedPlatformTypes.Undefined;
        }

        public static void SetTelemetryStatus(string step, bool status)
        {
            SupportTelemetry.Instance.SetHPSSStepStatus(step, status);
        }
    }
}
