/*
 * Keeps one process-wide record of an application name, a random installation GUID, a UTC
 * timestamp and a hash over those fields, stored as JSON in a file. The first call to
 * LoadViaAppName or LoadViaFilePath fixes the file. LoadData then reads the file and keeps the
 * record only if its recomputed hash matches the stored one; otherwise it generates fresh values
 * and saves them. One lock guards all static state, and later load calls return the same instance
 * whatever name or path they pass.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using IXVEVO.Analytics.Helpers.WebEmitter;
using Newtonsoft.Json;

namespace IXVEVO.Analytics.Helpers
{
    /// <summary>
    /// AppInstallationUuidHelper is responsible for
    /// handling and validating a unique UUID for each installation.
    /// </summary>
    internal sealed class AppInstallationUuidHelper
    {
        /// <summary>
        /// Set by whichever load method runs first; the instance constructor reads it, so it must
        /// be assigned before any instance is created.
        /// </summary>
        private static FileSystemHelper _appInstallUuidFile;
        private static readonly HashHelper _hashHelper;
        private static readonly object _dataMutex;
        /// <summary>
        /// The cached instance; once it is non-null, load calls return it without reading the file
        /// again.
        /// </summary>
        private static AppInstallationUuidHelper _instance;

        [JsonIgnore]
        public string AppUuidPath { get; private set; }

        [JsonProperty("app_name")]
        public string AppName { get; private set; }

        [JsonProperty("app_installation_uuid")]
        public Guid InstallationUuid { get; private set; }

        [JsonProperty("timestamp")]
        [JsonConverter(typeof(TouchpointAnalyticsClientDateTimeConverter))]
        public DateTime TimeStamp { get; private set; }

        [JsonProperty("hash")]
        public string Hash { get; private set; }

        static AppInstallationUuidHelper()
        {
            _hashHelper = new HashHelper();
            _dataMutex = new object();
        }

        private AppInstallationUuidHelper()
        {
            // This reads the shared file field, so construction only works after a load method has
            // assigned it.
            AppUuidPath = _appInstallUuidFile.FileFullName;
        }

        /// <summary>Loads via ApplicationName, then the appropriate default file location is chosen based on the app name.</summary>
        /// <param name="appName">Name of the application.</param>
        /// <returns>A <see cref="AppInstallationUuidHelper" /> instance.</returns>
        [SuppressMessage("ReSharper", "InconsistentNaming")]
        public static AppInstallationUuidHelper LoadViaAppName(string appName)
        {
            // LoadData takes this same lock again; a C# lock is reentrant for the thread that
            // holds it, so the nested acquisition does not block.
            lock (_dataMutex)
            {
                if (_instance == null)
                {
                    _appInstallUuidFile = new FileSystemHelper(GetAppDataPath(appName));
                    return LoadData(appName);
                }

                return _instance;
            }
        }

        /// <summary>
        /// Loads via file path.
        /// </summary>
        /// <param name="appName">Name of the application.</param>
        /// <param name="fileInfo">The file information.</param>
        /// <returns>A <see cref="AppInstallationUuidHelper"/> instance.</returns>
        public static AppInstallationUuidHelper LoadViaFilePath(string appName, FileInfo fileInfo)
        {
            lock (_dataMutex)
            {
                if (_instance == null)
                {
                    _appInstallUuidFile = new FileSystemHelper(fileInfo);
                    return LoadData(appName);
                }

                return _instance;
            }
        }

        /// <summary>
        /// Saves the current values to the installation file.
        /// </summary>
        /// <returns>True if file attributes are updated, else False.</returns>
        public bool Save()
        {
            lock (_dataMutex)
            {
                try
                {
                    // Any exception from writing is swallowed and reported as false.
                    return _appInstallUuidFile.CreateOrUpdate(this);
                }
                catch (Exception)
                {
                }
                return false;
            }
        }
        
        private void LoadNewValue(string appName)
        {
            AppName = appName;
            InstallationUuid = Guid.NewGuid();
            TimeStamp = DateTime.UtcNow;
            // The hash covers the object without the hash itself and the path, so LoadData can
            // recompute it the same way and compare; the excluded names must match the ones used
            // there.
            Hash = _hashHelper.ConvertToHash(this, new [] {"hash", nameof(AppUuidPath)});

            // The save result is ignored: if writing fails, the new values still hold for this
            // process, but a later run finds no valid file and generates another GUID.
            Save();
        }
        
        private static string GetAppDataPath(string appName)
        {
            var fileDirect = string.Empty;

            // The path is the machine-wide common application data folder, then fixed folder names
            // around appName, then the JSON file name; Path.Combine skips an empty appName
            // segment.
            fileDirect = Path.Combine(Environment.GetFolderPath(
                    Environment.SpecialFolder.CommonApplicationData), 
                    "hp",
                    appName,
                    "alchemy", 
                    "app_installation_uuid.json");
            
                return fileDirect;
            }

        
        private static AppInstallationUuidHelper LoadData(string appName)
        {
            lock (_dataMutex)
            {
                if (_instance == null)
                {
                    // Check if file exists and is valid json.
                    if (_appInstallUuidFile.Exists())
                    {
                        _instance = _appInstallUuidFile.ConvertToJson<AppInstallationUuidHelper>();

                        // Check if Installation Uuid is valid
                        if (_instance != null && _hashHelper.ConvertToHash(_instance, new [] {"hash", nameof(AppUuidPath)}) == _instance.Hash)
                        {
                            return _instance;
                        }
                    }
                    // Reached when the file is missing, cannot be parsed, or fails the hash check.
                    if (_instance == null)
                    {
                        _instance = new AppInstallationUuidHelper();
                    }
                    _instance.LoadNewValue(appName);
                }

                return _instance;
            }
        }
    }
}
