/*
 * Reads named BIOS settings over WMI by passing a namespace-and-class path, the setting name and a
 * property name to WmiUtils.GetWmiInstancePropertyWithName. The two string readers log any failure
 * and return an empty string, while the enumeration reader lets failures reach its caller.
 */
using IXVEVO.TouchpointAnalyticsClient.Commons.Utils;
using log4net;

namespace IXVEVO.SmartHealth.Bios
{
    class BiosReader
    {
        /// <summary>
        /// Each path joins a WMI namespace and a class name with a colon.
        /// </summary>
        private static readonly string BiosEnumPath = "root\\IXVEVO\\InstrumentedBIOS:HPBIOS_BIOSEnumeration";
        private static readonly string BiosStringPath = "root\\IXVEVO\\InstrumentedBIOS:HPBIOS_BIOSString";
        private static readonly string BiosSettingsPath = "root\\IXVEVO\\InstrumentedBIOS:HP_BIOSSetting";

        /// <summary>
        /// Enumeration settings are read from CurrentValue; both other classes use Value.
        /// </summary>
        private static readonly string BiosEnumDataField = "CurrentValue";
        private static readonly string BiosStringDataField = "Value";

        private static readonly ILog LOG = LogManager.GetLogger(typeof(BiosReader));

        public static string GetBiosSettingString(string settingName)
        {
            try
            {
                return WmiUtils.GetWmiInstancePropertyWithName<string>(BiosStringPath, settingName, BiosStringDataField);
            }
            catch
            {
                LOG.Error("Could not read Bios Flag. Setting the flag to Undefined.");
            }
            // Reached only through the catch, so an unreadable setting looks the same as an empty
            // value.
            return string.Empty;
        }

        public static string GetBiosSettingValue(string settingName)
        {
            try
            {
                return WmiUtils.GetWmiInstancePropertyWithName<string>(BiosSettingsPath, settingName, BiosStringDataField);
            }
            catch
            {
                LOG.Error("Could not read Bios Flag. Setting the flag to Undefined.");
            }
            return string.Empty;
        }

        public static string GetBiosSettingSelectedEnum(string settingName)
        {
            // With no try/catch here, any lookup exception propagates to the caller.
            return WmiUtils.GetWmiInstancePropertyWithName<string>(BiosEnumPath, settingName, BiosEnumDataField);
        }
    }
}
