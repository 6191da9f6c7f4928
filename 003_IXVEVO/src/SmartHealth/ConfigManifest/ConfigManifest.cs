/*
 * Maps the configuration and manifest JSON onto Newtonsoft.Json-bound classes and keeps a
 * registry-backed throttle on configuration update checks. LoadConfigManifest parses the text and
 * takes the configuration object from under Payload when that key exists, or else from the root.
 * Json.NET then fills ConfigManifest, whose Configuration and Manifest trees hold the other
 * classes. [JsonProperty] lets Json.NET use the private setters, and property initializers give
 * the value kept when a key is absent. ConfigUpdateCheckTiming keeps its state in registry values
 * and static flags: NextTimeHasPassed decides whether a check may run, and WriteNextAllowedTime
 * records the next allowed time afterwards.
 */
using IXVEVO.SmartHealth.Config;
using IXVEVO.SmartHealthLib;
using IXVEVO.SmartHealthLib.Updates;
using IXVEVO.SmartHealthLib.Utils;
using IXVEVO.Watcher;
using ActiveCareNotification;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using Utils = IXVEVO.SmartHealthLib.Utils;
using log4net;
using System.Net.Http;
using IXVEVO.SmartHealth.Http;
using ConfigEventSchema;
using System.ComponentModel;
using System.Globalization;
using System.Security.Cryptography;

namespace IXVEVO.SmartHealth.ConfigManifest
{
    /// <summary>
    /// Read from the HealthCheckerPopup key of SHConfiguration. Booleans default to false and lists
    /// to empty, so a missing section or key leaves IsHealthCheckerPopupEnabled false with nothing
    /// listed.
    /// </summary>
    class HealthCheckerPopupSupport
    {
        [JsonProperty]
        public bool IsHealthCheckerPopupEnabled { get; private set; } = false;

        [JsonProperty]
        public int ReappearHCPopUpAfterDays { get; private set; }

        [JsonProperty]
        public bool AllowAllDomainDevices { get; private set; } = false;

        [JsonProperty]
        public bool DomainJoinedDevicesEnabled { get; private set; } = false;

        [JsonProperty]
       public bool NonDomainJoinedDevicesEnabled { get; private set; } = false;

        [JsonProperty]
        public bool AllTenantsEnabled { get; private set; } = false;

        [JsonProperty]
        public bool NamedTenantEnabled { get; private set; } = false;

        [JsonProperty]
        public bool HoldingTenantEnabled { get; private set; } = false;

        /// <summary>
        /// Json.NET parses TimeSpan values from JSON strings, such as "00:05:00" for five minutes;
        /// a missing key leaves TimeSpan.Zero.
        /// </summary>
        [JsonProperty]
        public TimeSpan WaitInterval { get; private set; }

        [JsonProperty]
        public TimeSpan TotalWaitTimeOut { get; private set; }

        [JsonProperty]
        public List<string> EntitlementSupport { get; private set; } = new List<string>();

        [JsonProperty]
        public List<string> HCPopupEnabledCountries { get; private set; } = new List<string>();

        [JsonProperty]
        public List<string> HCPopupDisabledCountries { get; private set; } = new List<string>();

        [JsonProperty]
        public List<string> DomainDenylist { get; private set; } = new List<string>();

        [JsonProperty]
        public List<string> NamedTenantAllowlist { get; private set; } = new List<string>();

        [JsonProperty]
        public List<string> NamedTenantDenylist { get; private set; } = new List<string>();

        [JsonProperty]
        public List<string> HoldingTenantAllowlist { get; private set; } = new List<string>();

        [JsonProperty]
        public List<string> HoldingTenantDenylist { get; private set; } = new List<string>();
    }

    /// <summary>
    /// Read from the TelemetrySupport key of SHConfiguration. As with the popup settings, absent
    /// keys leave false, zero, null URLs or an empty list.
    /// </summary>
    class TelemetrySupport
    {
        [JsonProperty]
        public bool IsTelemetrySupportEnabled { get; private set; } = false;

        [JsonProperty]
        public bool IncludeAllStatuses { get; private set; } = false;

        [JsonProperty]
        public int IncludeAllStatusesCount { get; private set; }

        [JsonProperty]
        public string TelemetryUrl { get; private set; }

        [JsonProperty]
        public string EUTelemetryUrl { get; private set; }

        [JsonProperty]
        public TimeSpan Interval { get; private set; }

        [JsonProperty]
        public TimeSpan TimeOut { get; private set; }

        [JsonProperty]
        public List<string> EntitlementSupport { get; private set; } = new List<string>();
    }

    /// <summary>
    /// One entry of OneShotServiceMapItem.IncludedOneShotApps; AddToken stays false unless the JSON
    /// sets it.
    /// </summary>
    class IncludedOneShotAppItem
    {
        string _name;
        [JsonProperty]
        public bool AddToken { get; private set; } = false;
        [JsonProperty]
        public string Name { get { return _name; } private set { _name = value; } }
    }

    /// <summary>
    /// A downloadable one-shot app entry. VersionHeaderSuffix keeps "version" when the JSON omits
    /// it, while the other strings stay null.
    /// </summary>
    class OneShotAppItem {
        [JsonProperty]
        public string Name { get; private set; }

        [JsonProperty]
        public string DownloadURL { get; private set; }

        [JsonProperty]
        public FileItem FileInfo { get; private set; }

        [JsonProperty]
        public string CommandParams { get; private set; }

        [JsonProperty]
        public List<string> AdditionalDownloads { get; private set; } = new List<string>();

        /// <summary>
        /// Each AdditionalDownloadsV2 entry is a full AppInstallerItem, with its own download URL,
        /// file info and further downloads.
        /// </summary>
        [JsonProperty]
        public List<AppInstallerItem> AdditionalDownloadsV2 { get; private set; } = new List<AppInstallerItem>();

        [JsonProperty]
        public string TokenParam { get; private set; }

        [JsonProperty]
        public string VersionHeaderSuffix { get; private set; } = "version";
    }

    /// <summary>
    /// Throttles configuration update checks with state kept in the registry, so the schedule
    /// outlasts the process. Times are stored as round-trip ("O") UTC strings. The two static flags
    /// make each version write succeed at most once per process.
    /// </summary>
    internal class ConfigUpdateCheckTiming
    {
        private static readonly log4net.ILog LOG = log4net.LogManager.GetLogger(typeof(ConfigUpdateCheckTiming));

        /// <summary>
        /// Key path for the next-allowed time and the version values; the restriction flag and the
        /// interval use the key path in Constants instead.
        /// </summary>
        public static readonly string SERVICES_SCAN_KEYPATH = $@"HKEY_LOCAL_MACHINE\SOFTWARE\IXVEVO\IXVEVO TechPulse SmartHealth";
        public static readonly string CONFIG_UPDATE_NEXTIME_VALUE = "ConfigUpdateCheckNextTimeAllowed";
        public static readonly string DateTimeFormat = "O";
        private static bool configUpdateVersionWritten = false;
        private static bool clientVersionWritten = false;
        /// <summary>
        /// Cool-down of 24 hours, used when the configured interval is not above 24.
        /// </summary>
        private static TimeSpan defaultCoolDownPeriod = new TimeSpan(24, 0, 0);

        /// <summary>
        /// Computes the next allowed check time from GetConfigUpdateCheckInterval, stores it, then
        /// records the version that ran the check. A configured interval of 72 gives UtcNow plus 72
        /// hours. A setting of 24 or lower, or an unreadable one, gives UtcNow plus 24 hours,
        /// because the interval read back is never below 24.
        /// </summary>
        public static void WriteNextAllowedTime()
        {
            int interval = GetConfigUpdateCheckInterval();
            string nextAllowed = string.Empty;

            if (interval > 24)
            {
                nextAllowed = GenerateNextTimeAllowed(new TimeSpan(interval,0,0));  
            }
            else
            {
                nextAllowed = GenerateNextTimeAllowed(defaultCoolDownPeriod);
            }

            try
            {
                Microsoft.Win32.Registry.SetValue(SERVICES_SCAN_KEYPATH, CONFIG_UPDATE_NEXTIME_VALUE, nextAllowed);
                // Reached only if the registry write above succeeded; a failure skips the version
                // write and logs whether it had already happened.
                WriteConfigUpdatedOnVersion(); // should only be called after successful config update
            }
            catch (Exception e)
            {
                LOG.Error("Unable to write next time allowed");
                LOG.Error($"Version written? {configUpdateVersionWritten}");
                LOG.Debug(e.ToString());
            }
        }


        /// <summary>
        /// Stores the current version under the driver or the non-driver key, chosen by
        /// HelperFunctionsLib.IsDriver. After a successful write the static flag stops later calls
        /// in the same process from writing again. A failed write leaves the flag false, so the
        /// next call retries.
        /// </summary>
        public static void WriteConfigUpdatedOnVersion()
        {
            try
            {
                if (configUpdateVersionWritten == false)
                {
                    string key = (HelperFunctionsLib.IsDriver()) ?
                                                                IXVEVO.SmartHealthLib.Constants.CONFIG_CHECKED_ON_DRIVER_VERSION :
                                                                IXVEVO.SmartHealthLib.Constants.CONFIG_CHECKED_ON_SH_VERSION;

                    Microsoft.Win32.Registry.SetValue(SERVICES_SCAN_KEYPATH, key, IXVEVO.SmartHealthLib.Constants.SmartHealthCurrentVersion.ToString());
                    configUpdateVersionWritten = true;
                    LOG.Info($"Config update check on version written to registry:{key}");
                }
            }
            catch (Exception e)
            {
                LOG.Warn("Warning, unable to write client version:" + e?.ToString());
            }
        }

        /// <summary>
        /// Follows the once-per-process pattern of WriteConfigUpdatedOnVersion, but writes the
        /// current-client-version keys and uses its own flag.
        /// </summary>
        public static void WriteCurrentClientVersion(bool clientConfigVersion = true)
        {
            try
            {
                if (clientVersionWritten == false)
                {
                    string key = (HelperFunctionsLib.IsDriver()) ?
                                                                IXVEVO.SmartHealthLib.Constants.CURRENT_CLIENT_VERSION_DRIVER :
                                                                IXVEVO.SmartHealthLib.Constants.CURRENT_CLIENT_VERSION_SH;

                    Microsoft.Win32.Registry.SetValue(SERVICES_SCAN_KEYPATH, key, IXVEVO.SmartHealthLib.Constants.SmartHealthCurrentVersion.ToString());
                    clientVersionWritten = true;
                    LOG.Info($"Client version written to registry:{key}");
                }
            }
            catch(Exception e)
            {
                LOG.Warn("Warning, unable to write client version:"+ e?.ToString());
            }
        }


        public static string GenerateNextTimeAllowed()
        {
            return GenerateNextTimeAllowed(defaultCoolDownPeriod);
        }

        /// <summary>
        /// Adds coolDownPeriod to the current UTC time and formats it with "O". This gives a string
        /// ending in Z, which ReadNextTimeAllowed parses back as UTC. A negative period yields a
        /// time already passed.
        /// </summary>
        public static string GenerateNextTimeAllowed(TimeSpan coolDownPeriod)
        {
            return (DateTime.UtcNow + coolDownPeriod).ToString(DateTimeFormat);
        }

        /// <summary>
        /// Returns true when the stored last-checked version differs from the running version in
        /// either direction. A missing key or an empty or unparsable value makes Version or
        /// ToString throw, and that is treated as unchanged, so the method returns false.
        /// </summary>
        public static bool VersionChanged(bool clientConfigVersion = true)
        {
            try
            {
                string key = (HelperFunctionsLib.IsDriver()) ?
                                                                        IXVEVO.SmartHealthLib.Constants.CONFIG_CHECKED_ON_DRIVER_VERSION :
                                                                        IXVEVO.SmartHealthLib.Constants.CONFIG_CHECKED_ON_SH_VERSION;

                Version lastCheckedOnVersion = new Version(Microsoft.Win32.Registry.GetValue(SERVICES_SCAN_KEYPATH, key, string.Empty).ToString());

                if (IXVEVO.SmartHealthLib.Constants.SmartHealthCurrentVersion.CompareTo(lastCheckedOnVersion) != 0)
                {
                    LOG.Info($"Version change detected, allowing config update check to happen.");
                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns the stored time, with RoundtripKind keeping its UTC kind. Any read or parse
        /// failure, including a value never written, returns DateTime.MinValue, which
        /// NextTimeHasPassed treats as passed.
        /// </summary>
        public static DateTime ReadNextTimeAllowed()
        {
            try
            {
                return DateTime.Parse(Microsoft.Win32.Registry.GetValue(SERVICES_SCAN_KEYPATH, CONFIG_UPDATE_NEXTIME_VALUE, string.Empty).ToString(),CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
            }
            catch
            {
                return DateTime.MinValue;
            }
        }

        /// <summary>
        /// Reads the flag as a DWORD. A missing key makes GetValue return null, and a non-integer
        /// value fails the cast. Both fall back to 0, which leaves bit 0 clear.
        /// </summary>
        public static int GetUpdateRestrictionFlag()
        {
            try
            {
                return (int)Microsoft.Win32.Registry.GetValue(IXVEVO.SmartHealthLib.Constants.SERVICES_SCAN_KEYPATH, IXVEVO.SmartHealthLib.Constants.CONFIG_UPDATE_FREQUENCY_FLAG,0);
            }
            catch
            {
                return 0;
            }
        }
        /// <summary>
        /// Clamps the configured interval to at least 24: 12 gives 24, 72 gives 72, and a missing
        /// or non-DWORD value gives 24.
        /// </summary>
        public static int GetConfigUpdateCheckInterval()
        {
            try
            {
                int interval = (int)Microsoft.Win32.Registry.GetValue(IXVEVO.SmartHealthLib.Constants.SERVICES_SCAN_KEYPATH, IXVEVO.SmartHealthLib.Constants.CONFIG_UPDATE_FREQUENCY_INTERVAL, 24);
                return (interval > 24) ? interval : 24;
            }
            catch
            {
                return 24;
            }
        }

        /// <summary>
        /// An int argument is stored as a DWORD, the type that the cast in GetUpdateRestrictionFlag
        /// expects.
        /// </summary>
        public static void SetUpdateRestrictionFlag(int value)
        {
            try
            {
                Microsoft.Win32.Registry.SetValue(IXVEVO.SmartHealthLib.Constants.SERVICES_SCAN_KEYPATH, IXVEVO.SmartHealthLib.Constants.CONFIG_UPDATE_FREQUENCY_FLAG, value);
            }
            catch
            {
                LOG.Error("Could not set update restriction flag");
            }
        }

        /// <summary>
        /// Stored as a DWORD; values below 24 are kept as written but read back as 24.
        /// </summary>
        public static void SetConfigUpdateCheckInterval(int value)
        {
            try
            {
                Microsoft.Win32.Registry.SetValue(IXVEVO.SmartHealthLib.Constants.SERVICES_SCAN_KEYPATH, IXVEVO.SmartHealthLib.Constants.CONFIG_UPDATE_FREQUENCY_INTERVAL, value);
            }
            catch
            {
                LOG.Error("Could not set config update check interval");
            }
        }

        /// <summary>
        /// When bit 0 of the restriction flag is clear, checks are never held back. Flag 0 or 2
        /// returns true at once, while flag 1 or 3 compares the stored next time with now.
        /// </summary>
        public static bool NextTimeHasPassed()
        {
            if ((GetUpdateRestrictionFlag() & 0x01) != 0x01) // bit 0 is interpretted as enabling / disabling
            {
                return true;
            }

            return NextTimeHasPassed(ReadNextTimeAllowed());
        }


        public static bool NextTimeHasPassed(string dateTimeString)
        {
            try
            {
                return NextTimeHasPassed(dateTimeString, DateTime.UtcNow);
            }
            catch
            {
                return true; // if there is an issue getting the date time string, then we should probably return true to allow the service to scan.
            }

        }

        /// <summary>
        /// The string must be in a form DateTime.Parse accepts under the invariant culture; an "O"
        /// string from GenerateNextTimeAllowed keeps its UTC kind.
        /// </summary>
        public static bool NextTimeHasPassed(string dateTimeString, DateTime currentTime)
        {
            try
            {
                return NextTimeHasPassed(DateTime.Parse(dateTimeString, System.Globalization.CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind), currentTime);
            }
            catch
            {
                return true; // if there is an issue getting the date time string, then we should probably return true to allow the service to scan.
            }
        }

        public static bool NextTimeHasPassed(DateTime nextTimeAllowed)
        {
            return NextTimeHasPassed(nextTimeAllowed, DateTime.UtcNow);
        }
        /// <summary>
        /// The comparison is inclusive, so equal times count as passed. DateTime compares ticks
        /// regardless of Kind, so the stored UTC time must be compared with UtcNow rather than with
        /// local time.
        /// </summary>
        public static bool NextTimeHasPassed(DateTime nextTimeAllowed, DateTime currentTime)
        {
            return (currentTime >= nextTimeAllowed);
        }

    }

    /// <summary>
    /// One entry of the JSON array that SHConfiguration maps from "ConsentRuleControl" to
    /// ConsentRuleControlList.
    /// </summary>
    class ConsentRuleControl
    {
        [JsonProperty]
        public string Name { get; private set; }

        [JsonProperty]
        public bool IsEnabled { get; private set; }
    } 

    /// <summary>
    /// App and Name share the _name field, so the JSON may use either key. When both are present,
    /// whichever one Json.NET reads last sets the value.
    /// </summary>
    class IncludedAppItem
    {
        string _name;
        [JsonProperty]
        public string App { get { return _name; } private set { _name = value; } }

        [JsonProperty]
        public string Name { get { return _name; } private set { _name = value; } }
    }

    /// <summary>
    /// Ties an entitlement name to one-shot apps. DefaultValue with DefaultValueHandling.Populate
    /// sets AddToken to false when the key is absent. IncludedOneShotApps stays null when its key
    /// is absent.
    /// </summary>
    class OneShotServiceMapItem
    {
        string _name;
        [JsonProperty]
        public string EntitlementName { get; private set; }

        [JsonProperty]
        public List<IncludedOneShotAppItem> IncludedOneShotApps { get; private set; }

        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Populate), DefaultValue(false)]
        public bool AddToken { get; private set; } = false;
    }

    /// <summary>
    /// Installer entry whose lists default to empty; AdditionalDownloadsV2 may nest further
    /// installers as deep as the JSON goes.
    /// </summary>
    class AppInstallerItem
    {

        [JsonProperty]
        public string Name { get; private set; }

        [JsonProperty]
        public string DownloadURL { get; private set; }

        [JsonProperty]
        public FileItem FileInfo { get; private set; }

        [JsonProperty]
        public string CommandParams { get; private set; }

        [JsonProperty]
        public List<string> AdditionalDownloads { get; private set; } = new List<string>();

        [JsonProperty]
        public List<AppInstallerItem> AdditionalDownloadsV2 { get; private set; } = new List<AppInstallerItem>();

    }

    /// <summary>
    /// Names an app together with its installer name, files and Windows services; the lists stay
    /// null when the JSON omits them.
    /// </summary>
    class AppItem
    {
        [JsonProperty]
        public string Name { get; private set; }

        [JsonProperty]
        public string AppInstaller { get; private set; }

        [JsonProperty]
        public List<FileItem> FileList { get; private set; }

        [JsonProperty]
        public List<WinServiceItem> WinServices { get; private set; }
    }

    /// <summary>
    /// Root of the deserialized document. Json.NET skips static members, so ManifestApps is neither
    /// read from the JSON nor written to it.
    /// </summary>
    class ConfigManifest
    {
        private static readonly log4net.ILog LOG = LogManager.GetLogger(typeof(ConfigManifest));

        [JsonProperty]
        public SHConfiguration Configuration { get; private set; }
        [JsonProperty]
        public SHManifest Manifest { get; private set; }

        public static List<WatchedApp> ManifestApps = new List<WatchedApp>();

        public static ConfigManifest LoadConfigManifest(string manifest)
        {
            return LoadConfigManifest(JObject.Parse(manifest));
        }

        /// <summary>
        /// Uses the Payload wrapper when that key exists and otherwise reads the inner object at
        /// the root. If the inner object is missing in either place, the indexer returns null and
        /// ToObject throws NullReferenceException to the caller. The string overload also lets
        /// JObject.Parse errors through.
        /// </summary>
        public static ConfigManifest LoadConfigManifest( JObject jsonObject )
        {
            if(jsonObject.ContainsKey("Payload"))
            {
                return jsonObject["Payload"]["SmartHealth"].ToObject<ConfigManifest>();
            }
            else
            {
                return jsonObject["SmartHealth"].ToObject<ConfigManifest>();
            }
        }
        /// <summary>
        /// Serializes with default settings, so public properties without [JsonProperty] are
        /// written too, such as FileItem.FullPath.
        /// </summary>
        public string GetConfigManifestText()
        {
            return JsonConvert.SerializeObject(this);
        }
    }

    /// <summary>
    /// FullPath joins Folder and FileName: "C:\Apps" and "tool.exe" give "C:\Apps\tool.exe". A
    /// rooted FileName replaces Folder, and a null part throws ArgumentNullException.
    /// </summary>
    class FileItem
    {
        [JsonProperty]
        public string FileName { get; private set; }

        [JsonProperty]
        public string Folder { get; private set; }

        [JsonProperty]
        public string Publisher { get; private set; }

        public string FullPath => Path.Combine(Folder, FileName);
    }
    /// <summary>
    /// A FileItem that also carries the ServiceName key.
    /// </summary>
    class WinServiceItem : FileItem
    {
        [JsonProperty]
        public string ServiceName { get; private set; }
    }
    
    /// <summary>
    /// Maps an entitlement name to the apps it includes; IncludedApps stays null when its key is
    /// absent.
    /// </summary>
    class ServiceMapItem
    {
        [JsonProperty]
        public string EntitlementName { get; private set; }

        [JsonProperty]
        public List<IncludedAppItem> IncludedApps { get; private set; }
    }

    /// <summary>
    /// Values from the Configuration object. Keys absent from the JSON keep the initializers shown,
    /// and ints without an initializer stay 0.
    /// </summary>
    class SHConfiguration
    {
        [JsonProperty]
        public int UpdateCheckInterval { get; private set; }

        [JsonProperty]
        public int PriorityEntitlementCheckInterval { get; private set; }

        [JsonProperty]
        public int EntitlementCheckInterval { get; private set; }

        [JsonProperty]
        public int RetryEnrollInterval { get; private set; }

        [JsonProperty]
        public int TotalRetryAttempts { get; private set; }

        [JsonProperty]
        public int GracePeriodInterval { get; private set; }

        [JsonProperty]
        public int CpinSupportToggle { get; private set; }

        [JsonProperty]
        public bool AllowActiveCareNotification { get; private set; } = false;

        [JsonProperty]
        public bool DoNotUpdateTAInstallerIfPresent { get; private set; }

        [JsonProperty]
        public bool FurtherRestrictConfigUpdateFrequency { get; private set; }

        [JsonProperty]
        public string DefaultConsentBehavior { get; private set; } = "OldStyle";

        [JsonProperty("ConsentRuleControl")]
        public List<ConsentRuleControl> ConsentRuleControlList { get; private set; } = new List<ConsentRuleControl>();

        [JsonProperty]
        public bool IsAnalyticsEnabled { get; private set; }

        [JsonProperty("TelemetrySupport")]
        public TelemetrySupport TelemetrySupport { get; private set; } = new TelemetrySupport();

        [JsonProperty("HealthCheckerPopup")]
        public HealthCheckerPopupSupport HealthCheckerPopup { get; private set; } = new HealthCheckerPopupSupport();

        [JsonProperty]
        public List<string> ContentHashes { get; private set; } = new List<string>();

        [JsonProperty]
        public List<string> ShowTrayIconEntitlements { get; private set; } = new List<string>();

        [JsonProperty]
        public bool EnableSmartTrayTransitionControl { get; private set; } = false;

        [JsonProperty]
        public bool SmartSupportTrayVisibleOnInstall { get; private set; } = false;

        [JsonProperty]
        public int ConfigUpdateFrequencyInterval { get; private set; } = 24;

        [JsonProperty]
        public int OneShotUpdateCheckInterval { get; private set; } = 168;

        /// <summary>
        /// With NullValueHandling.Ignore, a JSON null is skipped, so this stays true instead of
        /// Json.NET trying to convert null to bool.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public bool EnableOneShotEntitlements { get; private set; } = true;
    }

    /// <summary>
    /// Entitlements, Apps and AppInstallers stay null when absent; the two one-shot lists also stay
    /// null when the JSON gives null for them.
    /// </summary>
    class SHManifest
    {
        [JsonProperty]
        public List<ServiceMapItem> Entitlements { get; private set; }

        [JsonProperty (NullValueHandling = NullValueHandling.Ignore)]
        public List<OneShotServiceMapItem> OneShotEntitlements { get; private set; }

        [JsonProperty]
        public List<AppItem> Apps { get; private set; }

        [JsonProperty]
        public List<AppInstallerItem> AppInstallers { get; private set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public List<OneShotAppItem> OneShotApps { get; private set; }

    }
}
