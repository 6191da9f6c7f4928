/*
 * Holds one process-wide configuration, loaded from the local file in the data folder or, failing
 * that, from the embedded default, and refreshed from the update endpoint when the update timing
 * allows. Every load goes through Load, which parses the JSON, builds the manifest, keeps the
 * payload object for setting lookups, rebuilds the shared watched-app and one-shot-app lists and
 * clears both processed flags. Settings are read either from the typed manifest or, through
 * GetSetting, from the raw payload under SmartHealth.Configuration. A download is verified before
 * it is loaded and is written to the local file only after it loads.
 */
using IXVEVO.SmartHealth.ConfigManifest;
using IXVEVO.SmartHealthLib.Http;
using IXVEVO.SmartHealthLib.Utils;
using IXVEVO.Watcher;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using ManifestFileItem = IXVEVO.SmartHealth.ConfigManifest.FileItem;

namespace IXVEVO.SmartHealthLib
{
    /// <summary>
    /// Singleton holding the service configuration: the local file in the data folder, else the
    /// embedded default, replaced by a downloaded update when the update timing allows.
    /// </summary>
    internal class ConfigManager
    {
        private static readonly log4net.ILog LOG = log4net.LogManager.GetLogger(typeof(ConfigManager));
        /// <summary>
        /// Lazy with its default thread safety builds the instance once, on the first GetInstance
        /// call, even when threads race for it.
        /// </summary>
        private static readonly Lazy<ConfigManager> _instance = new Lazy<ConfigManager>(() => new ConfigManager());

        /// <summary>
        /// Null until the first load, in which case GetSetting returns empty strings rather than
        /// throwing.
        /// </summary>
        private JObject jsonObject;

        public static ConfigManager GetInstance()
        {
            return _instance.Value;
        }

        /// <summary>
        /// The apps of the manifest that the watcher keeps; one list with ConfigManifest's.
        /// </summary>
        public static List<WatchedApp> ManifestApps => ConfigManifest.ManifestApps;

        public ConfigManifest ManifestObject { get; private set; }

        /// <summary>
        /// Cleared whenever a new configuration loads, so the consent rules run again on it.
        /// </summary>
        public bool ConfigUpdateForConsentRulesProcessed { get; set; }

        public bool ConfigUpdateForNewGenDirectCheckProcessed { get; set; }

        public static string LocalConfigFilePath => Path.Combine(Constants.SmartHealthTempPath, Constants.ConfigFileName);

        public bool IsDataLoaded()
        {
            return ManifestObject != null;
        }

        /// <summary>
        /// The object that holds "SmartHealth" (the payload of a signed envelope).
        /// </summary>
        public JObject GetJsonObject()
        {
            return jsonObject;
        }

        /// <summary>
        /// A missing local file, or one that cannot be read or loaded, falls through to the
        /// embedded default; an error while reading or loading that default is not caught here and
        /// reaches the caller.
        /// </summary>
        public void LoadLocalData()
        {
            try
            {
                if (File.Exists(LocalConfigFilePath))
                {
                    Load(File.ReadAllText(LocalConfigFilePath));
                    return;
                }
            }
            catch (Exception e)
            {
                LOG.Error($"Unable to load {LocalConfigFilePath}, using the default configuration: {e.Message}");
            }
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(Constants.DefaultConfResourcePath))
            using (StreamReader reader = new StreamReader(stream))
            {
                Load(reader.ReadToEnd());
            }
        }

        /// <summary>
        /// Loads the local configuration if none is loaded, then, when the update timing allows,
        /// downloads the latest one; a configuration whose signature verifies and that loads is
        /// saved as the local file and the next allowed time is recorded.
        /// </summary>
        public void LoadDataWithUpdateIfAvailable()
        {
            // Loads the local copy first so that settings, the update endpoint among them, exist
            // even when no update is due or the download fails.
            if (!IsDataLoaded())
            {
                LoadLocalData();
            }
            // Downloads when either timing check reports true; when both are false it returns with
            // the loaded configuration unchanged.
            if (!ConfigUpdateCheckTiming.NextTimeHasPassed() && !ConfigUpdateCheckTiming.VersionChanged())
            {
                return;
            }
            try
            {
                string text;
                using (Stream stream = DownloadHelper.DownloadFile(GetConfigUpdateEndpoint(), "Config", true))
                using (StreamReader reader = new StreamReader(stream))
                {
                    text = reader.ReadToEnd();
                }
                // Verification runs on the parsed document before Load, so text that fails it
                // never replaces the loaded configuration or the local file; the throw lands in
                // the catch below.
                if (!new SignatureManager("", SignatureManager.TACLIENT_PUBLIC_KEY).VerifySignedJson(JObject.Parse(text)))
                {
                    throw new InvalidDataException("refused, its signature does not verify");
                }
                // Load comes before the write, so verified text that still fails to load is never
                // saved over the local file.
                Load(text);
                Directory.CreateDirectory(Constants.SmartHealthTempPath);
                File.WriteAllText(LocalConfigFilePath, text);
                // Reached only after a successful update; any failure above skips it, so the
                // timing is not advanced and a later call checks again.
                ConfigUpdateCheckTiming.WriteNextAllowedTime();
                LOG.Info("Configuration updated");
            }
            catch (Exception e)
            {
                // Every failure (download, parse, signature, load, write) is logged here and not
                // rethrown, so callers never see an update error.
                LOG.Error("Unable to update the configuration: " + e.Message);
            }
        }

        private void Load(string text)
        {
            // Parsing and building the manifest happen before any field changes, so malformed text
            // throws with the previous configuration untouched.
            JObject root = JObject.Parse(text);
            ConfigManifest manifest = ConfigManifest.LoadConfigManifest(root);
            jsonObject = root.ContainsKey("Payload") ? (JObject)root["Payload"] : root;
            ManifestObject = manifest;
            LoadApps(manifest);
            // A new configuration clears both processed flags, so the consent rules and the other
            // processed step run against it again.
            ConfigUpdateForConsentRulesProcessed = false;
            ConfigUpdateForNewGenDirectCheckProcessed = false;
            // The restriction switch goes to the update timing as 1 or 0, together with the
            // interval, so each new configuration governs when the next update check may run.
            ConfigUpdateCheckTiming.SetUpdateRestrictionFlag(manifest.Configuration.FurtherRestrictConfigUpdateFrequency ? 1 : 0);
            ConfigUpdateCheckTiming.SetConfigUpdateCheckInterval(manifest.Configuration.ConfigUpdateFrequencyInterval);
        }

        /// <summary>
        /// The manifest's one-shot apps, each with its installer.
        /// </summary>
        public static List<OneShotApp> OneShotApps = new List<OneShotApp>();

        /// <summary>
        /// Builds the manifest's watched apps (their files and installer) and one-shot apps.
        /// </summary>
        private static void LoadApps(ConfigManifest manifest)
        {
            List<AppInstallerItem> installers = manifest.Manifest?.AppInstallers ?? new List<AppInstallerItem>();
            // Cleared in place rather than replaced, because this is the list ConfigManifest holds
            // and others may keep a reference to it; a reload therefore swaps its contents instead
            // of adding to them.
            ConfigManifest.ManifestApps.Clear();
            foreach (AppItem item in manifest.Manifest?.Apps ?? new List<AppItem>())
            {
                // The installer is the first manifest installer whose name equals the app's
                // AppInstaller; with no match the app gets a null installer.
                var app = new WatchedApp(item.Name) { Installer = ToInstaller(installers.FirstOrDefault(i => i.Name == item.AppInstaller)) };
                // Windows service entries are added as files alongside the file list, and a null
                // list counts as empty.
                foreach (ManifestFileItem file in (item.FileList ?? new List<ManifestFileItem>()).Concat(item.WinServices ?? new List<WinServiceItem>()))
                {
                    app.AddFile(file.Folder, file.FileName, file.Publisher);
                }
                ConfigManifest.ManifestApps.Add(app);
            }
            // Unlike ManifestApps, this field gets a new list on each load, so a reference taken
            // before a reload keeps the old apps. TokenParam falls back to --jwebtoken when the
            // manifest leaves it unset.
            OneShotApps = (manifest.Manifest?.OneShotApps ?? new List<OneShotAppItem>()).Select(item => new OneShotApp(item.Name)
            {
                Installer = new Installer
                {
                    Name = item.Name,
                    DownloadURL = item.DownloadURL,
                    FileName = item.FileInfo?.FileName,
                    Folder = item.FileInfo?.Folder,
                    Publisher = item.FileInfo?.Publisher,
                    CommandParams = item.CommandParams,
                    AdditionalDownloads = item.AdditionalDownloads,
                    AdditionalDownloadsV2 = item.AdditionalDownloadsV2.Select(ToInstaller).ToList(),
                    TokenParam = item.TokenParam ?? "--jwebtoken",
                    VersionHeaderSuffix = item.VersionHeaderSuffix,
                    IsOneShot = true
                }
            }).ToList();
        }

        private static Installer ToInstaller(AppInstallerItem item)
        {
            // Null in, null out; additional downloads map through this same method, so nested
            // installers are converted recursively.
            return item == null ? null : new Installer
            {
                Name = item.Name,
                DownloadURL = item.DownloadURL,
                FileName = item.FileInfo?.FileName,
                Folder = item.FileInfo?.Folder,
                Publisher = item.FileInfo?.Publisher,
                CommandParams = item.CommandParams,
                AdditionalDownloads = item.AdditionalDownloads,
                AdditionalDownloadsV2 = item.AdditionalDownloadsV2.Select(ToInstaller).ToList()
            };
        }

        public static List<WatchedApp> GetClientAppsByNames(List<WatchedApp> apps, List<string> names)
        {
            // Keeps the order of apps, and names compare exactly, case included.
            return apps.Where(app => names.Contains(app.ClientAppName)).ToList();
        }

        public static WatchedApp GetWatchedAppByInstallerName(string installerName, List<WatchedApp> apps)
        {
            return apps.FirstOrDefault(app => app.Installer?.Name == installerName);
        }

        /// <summary>
        /// Null when an app named is not in the manifest.
        /// </summary>
        public static List<OneShotApp> GetOneShotAppsByNames(List<OneShotApp> apps, List<string> names)
        {
            List<OneShotApp> found = apps.Where(app => names.Contains(app.ClientAppName)).ToList();
            // Compares with the distinct name count, so repeated names don't force a null. For
            // example, names A, A, B with apps A and B find two against two distinct and return
            // both; names A and C with only A find one against two and return null.
            return found.Count == names.Distinct().Count() ? found : null;
        }

        private string GetSetting(string name)
        {
            // Returns the text at SmartHealth.Configuration.<name> in the payload, or an empty
            // string when nothing is loaded or the setting is absent.
            return jsonObject?.SelectToken("SmartHealth.Configuration." + name)?.ToString() ?? string.Empty;
        }

        public string GetDiscoveryServiceEndpoint()
        {
            return GetSetting("DiscoveryServiceEndpoint");
        }

        public string GetUpdateEndPoint()
        {
            return GetSetting("UpdateEndpoint");
        }

        /// <summary>
        /// Where configuration updates come from: the setting, else the built-in address.
        /// </summary>
        public string GetConfigUpdateEndpoint()
        {
            string endpoint = GetSetting("ConfigUpdateEndpoint");
            return string.IsNullOrEmpty(endpoint) ? Constants.configDownloadURLFormat : endpoint;
        }

        public int GetUpdateInterval()
        {
            // Reads the typed manifest, so unlike the GetSetting-based getters it needs a
            // configuration loaded first.
            return ManifestObject.Configuration.UpdateCheckInterval;
        }

        public bool IsAnalyticsEnabled()
        {
            return ManifestObject.Configuration.IsAnalyticsEnabled;
        }

        public bool IsTACAnalyticsEnabled()
        {
            // A missing or unparsable value counts as disabled; a JSON boolean renders as True or
            // False, which TryParse accepts.
            return bool.TryParse(GetSetting("IsTACAnalyticsEnabled"), out bool enabled) && enabled;
        }

        public bool IsPopupFeatureEnabled()
        {
            return ManifestObject.Configuration.HealthCheckerPopup.IsHealthCheckerPopupEnabled;
        }

        public bool OneShotEntitlementsEnabled()
        {
            return ManifestObject.Configuration.EnableOneShotEntitlements;
        }

        /// <summary>
        /// The apps the manifest lists for an entitlement (service) name.
        /// </summary>
        public static List<IncludedAppItem> GetClientAppsByServiceName(ConfigManifest manifest, string serviceName)
        {
            // Entitlement names compare ignoring case, and every entitlement with that name
            // contributes its apps; a missing manifest, manifest section or entitlement list gives
            // an empty list.
            return manifest?.Manifest?.Entitlements?
                .Where(e => string.Equals(e.EntitlementName, serviceName, StringComparison.OrdinalIgnoreCase))
                .SelectMany(e => e.IncludedApps ?? new List<IncludedAppItem>())
                .ToList() ?? new List<IncludedAppItem>();
        }

        public static List<string> GetClientAppsForService(List<IncludedAppItem> apps)
        {
            return apps.Select(app => app.Name).ToList();
        }
    }
}
