/*
 * Holds the library's shared constants: registry key paths and value names, file names, folder
 * paths, intervals and the enrollment state enum. Most members are fixed strings or numbers. The
 * computed properties read the environment each time they are accessed. UserAgentString is the
 * exception: it is built once from the service name, assembly version and target platform, then
 * kept in a static field. The MRU folder getter creates its directory if it is missing, so callers
 * get a path that has already been created.
 */
using IXVEVO.SmartHealthLib.AppLogger;
using IXVEVO.SmartHealthLib.Enums;
using IXVEVO.SmartHealthLib.Utils;
using Microsoft.Win32;
using System;
using System.IO;
using System.Linq;
using System.Management;
using System.Reflection;
using System.Threading.Tasks;

namespace IXVEVO.SmartHealthLib
{
    static class Constants
    {
        /// <summary>
        /// Numbering starts at 1, so the default value 0 matches no member. The later members count
        /// upward, so ReEnrollFailed is 6.
        /// </summary>
        public enum EnrollState
        {
            ToFreshEnroll = 1,
            FreshEnrollPassed,
            FreshEnrollFailed,
            ToReEnroll,
            ReEnrollPassed,
            ReEnrollFailed
        }
        /// <summary>
        /// This path includes the hive name, unlike SHSoftwareHKLMSubKey, which is the same key
        /// without the hive prefix.
        /// </summary>
        public readonly static string SERVICES_SCAN_KEYPATH = @"HKEY_LOCAL_MACHINE\SOFTWARE\IXVEVO\IXVEVO TechPulse SmartHealth";

        public const string BiosSettingName = "Smart Health Status";

        public const string TMInstallerName = "tminstaller";

        #region DAS-RA-1.2-1 - IXVEVO TPSmartHealth agent updates client configuration file to latest version
        /// <summary>
        /// Default execution folder under the common application data folder
        /// </summary>
        public static string SmartHealthTempPath
        {
            get
            {
                // The path is rebuilt on every access from the common application data folder and
                // is never created here, unlike MRUFolderPath.
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"IXVEVO\IXVEVO TechPulse SmartHealth").ToString();
            }
        }
        /// <summary>
        /// Name of CMD.exe
        /// </summary>
        public static string CMD_EXE = Environment.GetFolderPath(Environment.SpecialFolder.System) + @"\cmd.exe ";
        //Default, dummy resource configuration to be used only in case the default configuration should be updated from Resource
        public const string DefaultConfResourcePath = @"daltador.Resources.Default_env.json";

        public const string configDownloadURLFormat = @"https://downloads.example/env/windows/smarthealth/latest/Config.json";

        #endregion

        #region HPSystemCheckSvc
        /// <summary>
        /// Name of EXECUTION_DATETIME_FORMAT
        /// </summary>
        public const string EXECUTION_DATETIME_FORMAT = "yyyyMMddHHmmss";
        #endregion

        #region Self-Upgrade    
        /// <summary>
        /// Name of self-upgrade Task
        /// </summary>
        public const string SELFUPGRADETASKNAME = @"SmartHealthUpdateTask";
        #endregion

        #region DAS-RA-1.2-1 - IXVEVO TPSmartHealth scan Paths
        public const int defaultUpdateInterval = 24;
        #endregion

        #region Configuration Downloader
        public const string ConfigFileName = @"HpSmarthHealth.json";
        #endregion
        public static string SHPoliciesRegistryPath = "HKEY_LOCAL_MACHINE\\SOFTWARE\\Policies\\IXVEVO\\IXVEVO SmartHealth";

        public static string DriverCheckDelayControl = "ShortenDriverCheckDelay";

        #region User Notification
        public const int ConsentPollingInterval = 60; // Default Value = 60 Seconds
        #endregion
        #region UserNotificationUI
        public const string RegKeyHPConsent = "SOFTWARE\\Policies\\IXVEVO\\Consent";
        #endregion
        public const string UserAgentHeaderName = "User-Agent";
        public const string RegDataPinType = "PinType";
        public const string RegDataConsentRule = "ConsentRule";
        public const string RegDataDiscoveryResponseCode = "DiscoveryResponseCode";
        public const string RegDataDiscoveryCalled = "DiscoveryCalled";

        public static string MRUFolderPath
        {
            get
            {
                // The second part starts with a backslash, so plain concatenation gives
                // "<ProgramData>\...\MRU". Path.Combine would drop the first part here, because
                // the second part is rooted.
                var MRUFolderPath = string.Format(_ProgramDataPath + _MRUFolderPath);
                // This check runs on every access, so a folder deleted between calls is created
                // again.
                if (!FileManager.DirectoryExist(MRUFolderPath))
                {
                    FileManager.CreateDirectory(MRUFolderPath);
                }
                return MRUFolderPath;
            }
        }

        static string _ProgramDataPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        static string _MRUFolderPath = @"\IXVEVO\IXVEVO TechPulse SmartHealth\MRU";

        /// <summary>
        /// An empty value means the string has not been built yet. The UserAgentString getter fills
        /// it on first read and returns the stored value afterwards.
        /// </summary>
        static string _userAgentString = "";

        public static string UserAgentString
        {
            get
            {
                if (String.IsNullOrEmpty(_userAgentString))
                    _userAgentString = $"{SmartHealthServiceName}/{SmartHealthCurrentVersion} ({SmartHealthTargetPlatform}; CSharp)";
                return _userAgentString;
            }
        }

        public static string SmartHealthServiceName
        {
            get
            {
                // The service name changes with what IsDriver reports, and it feeds both
                // UserAgentString and any caller that identifies the service.
                if (HelperFunctionsLib.IsDriver())
                    return "HPServicesScan";
                else
                    return "HPServicesScanSH";
            }
        }
        public static SupportedPlatformTypes SmartHealthTargetPlatform
        {
            get
            {
                // Only the first hardware ID decides the platform. If the returned list is empty,
                // First throws, and so does this property.
                return HelperFunctionsLib.GetPlatformType(DeviceInformation.GetHardwareIDList().First());
            }
        }
        public static Version SmartHealthCurrentVersion
        {
            get
            {
                try
                {
                    return Assembly.GetExecutingAssembly().GetName().Version;
                }
                catch (Exception)
                {
                    return new Version("0.0.0.0");
                }

            }
        }
        public static string SHSoftwareHKLMSubKey = @"SOFTWARE\IXVEVO\IXVEVO TechPulse SmartHealth";

        /// <summary>
        /// These are value names only; the key they are read from or written to is chosen by the
        /// calling code.
        /// </summary>
        public readonly static string CONFIG_CHECKED_ON_DRIVER_VERSION = "ConfigCheckedOnDriverVersion";
        public readonly static string CONFIG_CHECKED_ON_SH_VERSION = "ConfigCheckedOnSHVersion";
        public readonly static string CURRENT_CLIENT_VERSION_DRIVER = "CurrentDriverVersion";
        public readonly static string CURRENT_CLIENT_VERSION_SH = "CurrentSHVersion";
        public readonly static string CONFIG_UPDATE_FREQUENCY_FLAG = "ConfigUpdateFrequencyFlag";
        public readonly static string CONFIG_UPDATE_FREQUENCY_INTERVAL = "ConfigUpdateFrequencyInterval";
        public readonly static string TRAY_TRANSITION_FLAG = "TrayTransitionFlag";
    }
}
