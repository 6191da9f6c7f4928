/*
 * Keeps one process-wide JSON configuration tree that callers query by JSON path through ReadData.
 * The first GetInstance(appName) call builds it. If a cached file exists under the common
 * application data folder, it is parsed. Otherwise a signed resource embedded in the assembly is
 * checked, stripped of its signature, written to the cache and parsed. The constructor then starts
 * a background loop that, about once a day, fetches a gzipped signed config for the current TA_ENV
 * and assembly version, and on success overwrites both the cache file and the in-memory tree;
 * later GetInstance calls return that same instance.
 */
using IXVEVO.Analytics.Exceptions;
using IXVEVO.Analytics.Helpers.IO;
using IXVEVO.NetworkProxy;
using IXVEVO.NetworkProxy.Http;
using log4net;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

namespace IXVEVO.Analytics.Helpers
{
    internal sealed class CloudConfigHelper
    {
        /// <summary>
        /// Guards creation of _instance. The constructor takes this lock again while GetInstance
        /// already holds it, which works because Monitor locks are re-entrant on the same thread.
        /// </summary>
        private static readonly object _instanceLock = new object();
        private static CloudConfigHelper _instance = null;
        /// <summary>
        /// Parsed config read by ReadData. It stays null until the cache or the embedded resource
        /// parses, and the background download loop replaces it.
        /// </summary>
        private JToken _configJToken = null;
        private readonly FileSystemHelper _fileSystem;
        private readonly EnvVariableHelper _envHelper;
        /// <summary>
        /// A default CancellationToken can never be cancelled, so the download loop and its hourly
        /// delay run for the life of the process.
        /// </summary>
        private static readonly CancellationToken _downloadConfigCancelToken;

        static CloudConfigHelper()
        {
            _downloadConfigCancelToken = new CancellationToken();
        }

        /// <summary>
        /// An empty appName throws just as null does. Exceptions from parsing the embedded config
        /// propagate, and GetInstance(appName) then leaves _instance null.
        /// </summary>
        private CloudConfigHelper(string appName)
        {
            lock (_instanceLock)
            {
                if (!String.IsNullOrEmpty(appName))
                {
                    _envHelper = new EnvVariableHelper();
                    // Read once here to choose the embedded resource; GetEnv reads the same
                    // variable again to build the download URL.
                    string taEnv = _envHelper.GetEnvironmentVariable("TA_ENV");
                    _fileSystem = new EncodedFileSystem(this.GetAppDataPath(appName));
                    if (_fileSystem.Exists())
                    {
                        string content = _fileSystem.ReadAllText();
                        if (!string.IsNullOrEmpty(content))
                        {
                            // Malformed cached text leaves _configJToken null, so the embedded
                            // config below is used instead.
                            try
                            {
                                _configJToken = JToken.Parse(content);
                            }
                            catch (Newtonsoft.Json.JsonReaderException)
                            {

                            }
                        }
                    }
                    // This part is to synchronous read config json data into memory from embedded file.
                    if(null == _configJToken)
                    {
                        // Returns an empty string when the resource is missing or fails its
                        // signature check. In that case _configJToken stays null and ReadData
                        // throws until a download succeeds.
                        string contentWithoutSignature = GetEmbeddedConfig(taEnv);
                        if (!String.IsNullOrEmpty(contentWithoutSignature))
                        {
                            // Seeding the cache here means the next process start reads the file
                            // and does not need the embedded resource.
                            _fileSystem.CreateOrUpdate(contentWithoutSignature);
                            _configJToken = JToken.Parse(contentWithoutSignature);
                        }
                    }

                    // This part downloads the config from the cloud in the background and updates the cache,
                    // it does not affect the current logic.
                    DownloadConfigAsync();
                }
                else
                {
                    throw new ArgumentNullException("'appName' value cannot be null.");
                }
            }
        }

        /// <summary>
        /// Only returns an instance already created by GetInstance(appName); before that it throws.
        /// </summary>
        public static CloudConfigHelper GetInstance()
        {
            lock (_instanceLock)
            {
                if (_instance != null)
                {
                    return _instance;
                }

                else
                {
                    throw new ArgumentNullException("Use GetInstance(string appName, string appVersion) to register app to use config.");                    
                }
            }
        }

        /// <summary>
        /// The first appName wins: later calls with a different name get the existing instance and
        /// its cache path. If the constructor throws, _instance stays null and the next call tries
        /// again.
        /// </summary>
        public static CloudConfigHelper GetInstance(string appName)
        {
            lock (_instanceLock)
            {
                if (_instance == null)
                {
                    _instance = new CloudConfigHelper(appName);
                }
                return _instance;
            }
        }

        /// <summary>
        /// token is a JSON path for SelectToken, such as "a.b". A path that matches nothing yields
        /// default(T), while having no config at all throws, and ToObject throws if the value
        /// cannot convert to T.
        /// </summary>
        public T ReadData<T>(string token)
        {
            T ret = default(T);
            if (null != _configJToken)
            {
                var jtoken = _configJToken.SelectToken(token);
                if (null != jtoken)
                {
                    ret = jtoken.ToObject<T>();
                }
            }
            else
                throw new ArgumentNullException("No configuration data.");

            return ret;
        }

        private string GetAppDataPath(string appName)
        {
            string path = string.Empty;
            path = Path.Combine(new[] { Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "hp", appName, "alchemy", "telemetry", "config.json" });
            return path;
        }

        /// <summary>
        /// Maps TA_ENV to a manifest resource name: unset gives config-prod.json and "QA" gives
        /// config-qa.json. A missing resource makes GetManifestResourceStream return null, so the
        /// StreamReader constructor throws, and the catch turns that into an empty string, as
        /// happens for an invalid signature.
        /// </summary>
        private string GetEmbeddedConfig(string taEnv)
        {
            try
            {

                if (!string.IsNullOrEmpty(taEnv))
                {
                    taEnv = taEnv.ToLower();
                }
                else
                {
                    taEnv = "prod";
                }

                string fileName = string.Format("IXVEVO.Analytics.Resources.ConfigFile.config-{0}.json", taEnv);
                // Manifest resource names use dots for folder separators and underscores for
                // spaces, so the name is normalised the same way before lookup.
                fileName = fileName.Replace(" ", "_").Replace("\\", ".").Replace("/", ".");
                var assembly = GetType().GetTypeInfo().Assembly;
                using (Stream stream = assembly.GetManifestResourceStream(fileName))
                {
                    using (StreamReader reader = new StreamReader(stream))
                    {
                        string resultString = reader.ReadToEnd();
                        if (!string.IsNullOrEmpty(resultString))
                        {
                            var fileSigHelper = new SignatureHelper(resultString);
                            if (fileSigHelper.IsValidContent())
                            {
                                return fileSigHelper.GetContent();
                            }
                        }
                    }
                }
            }
            catch (SecurityException)
            {

            }
            catch (Exception)
            {

            }

            return string.Empty;
        }

        /// <summary>
        /// Each pass that downloads and validates successfully pushes lastCheckDateTime a day
        /// ahead. Every pass, failed or not, then waits an hour before checking again.
        /// </summary>
        private async void DownloadConfigAsync()
        {
            try
            {
                await Task.Run(async () =>
                {
                    DateTime? lastCheckDateTime = null;
                    while (!_downloadConfigCancelToken.IsCancellationRequested)
                    {
                        try
                        {
                            // While lastCheckDateTime is null the lifted comparison is false, so
                            // the first pass downloads only if the cache file is more than a day
                            // old. After a success, the next download waits until the stored time.
                            if (_fileSystem.IsOldFile(TimeSpan.FromDays(1)) || DateTime.Now >= lastCheckDateTime)
                            {
                                var appVersion = AssemblyHelper.AssemblyVersion;
                                // The URL path combines GetEnv, for example "-qa" or empty when
                                // TA_ENV is unset, with the assembly's major and build numbers.
                                var configUrl = string.Format("https://downloads.example/telemetrylib{0}/{1}.{2}/config.json.gz", GetEnv().ToLower(), appVersion.Major, appVersion.Build);

                                var httpClient = new HttpProxyClient();
                                httpClient.ProxiesOrder = new ProxiesType[] { ProxiesType.All };
                                using (var gzipResponseMessage = await httpClient.GetAsync(configUrl, null))
                                {
                                    if (gzipResponseMessage != null)
                                    {
                                        if (gzipResponseMessage.StatusCode == System.Net.HttpStatusCode.OK)
                                        {
                                            IEnumerable<string> values = null;
                                            // Convert.ToBoolean turns a null result from the
                                            // null-conditional call into false.
                                            if (Convert.ToBoolean(gzipResponseMessage.Headers?.TryGetValues("x-amz-meta-contenthash", out values)))
                                            {
                                                var contentHash = values != null ? values.FirstOrDefault() : null;
                                                if (!string.IsNullOrEmpty(contentHash))
                                                {
                                                    _fileSystem.CreateOrUpdate(_fileSystem.ReadAllText());
                                                }
                                            }

                                            var gzipBytes = await gzipResponseMessage.Content?.ReadAsByteArrayAsync();
                                            string jsonDownloadedString = string.Empty;
                                            //Uncompress .gz file and get the string with JSON inside.
                                            if (configUrl.EndsWith("gz"))
                                            {
                                                jsonDownloadedString = UncompressJsonContent(gzipBytes);
                                            }
                                            else
                                            {
                                                jsonDownloadedString = ConvertToJsonString(gzipBytes);
                                            }
                                            string contentWithoutSignature;
                                            // An invalid signature throws here and the loop's
                                            // catch swallows it. lastCheckDateTime is then not
                                            // advanced, so the download is retried after the next
                                            // hourly delay.
                                            if (GetStringWithoutSignature(jsonDownloadedString, out contentWithoutSignature))
                                            {
                                                // The tree is only swapped after the cache write
                                                // reports success, so the file and memory hold the
                                                // same content.
                                                if (_fileSystem.CreateOrUpdate(contentWithoutSignature))
                                                {
                                                    _configJToken = JToken.Parse(contentWithoutSignature);
                                                }
                                            }
                                            //After download correctly, set the network invoking interval to 1 day.
                                            lastCheckDateTime = DateTime.Now.AddDays(1);
                                        }
                                    }
                                }
                            }
                        }
                        catch (Exception)
                        {

                        }
                        await Task.Delay(TimeSpan.FromHours(1), _downloadConfigCancelToken);
                    }
                }, _downloadConfigCancelToken);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Never returns false: invalid content throws SecurityException, and valid content yields
        /// the text with its signature removed.
        /// </summary>
        private bool GetStringWithoutSignature(string content, out string validatedJson)
        {
            SignatureHelper fileSigHelper = new SignatureHelper(content);
            if (!fileSigHelper.IsValidContent())
            {
                throw new Exceptions.SecurityException("Config Signature is Invalid.");
            }
            validatedJson = fileSigHelper.GetContent();
            return true;
        }

        /// <summary>
        /// Null or empty input gives an empty string instead of a GZip error. The using blocks
        /// close both streams after the text is read.
        /// </summary>
        private string UncompressJsonContent(byte[] contentBytes)
        {
            if (contentBytes != null && contentBytes.Length > 0)
            {
                using (MemoryStream ms = new MemoryStream(contentBytes))
                {
                    using (GZipStream gzipstream = new GZipStream(ms, CompressionMode.Decompress))
                    {
                        return ConvertToJsonString(gzipstream);
                    }
                }
            }
            else
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Disposing the StreamReader also closes inputStream.
        /// </summary>
        private string ConvertToJsonString(Stream inputStream)
        {
            if (inputStream != null)
            {
                using (StreamReader sr = new StreamReader(inputStream))
                {
                    return sr.ReadToEnd();
                }

            }
            else
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// StreamReader decodes as UTF-8 by default and honours a byte order mark if one is
        /// present.
        /// </summary>
        private string ConvertToJsonString(byte[] contentBytes)
        {
            if (contentBytes != null && contentBytes.Length > 0)
            {
                using (MemoryStream ms = new MemoryStream(contentBytes))
                {
                    using (StreamReader sr = new StreamReader(ms))
                    {
                        return sr.ReadToEnd();
                    }
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Builds the environment part of the URL: "qa-2" becomes "-qa2", and an unset TA_ENV gives
        /// an empty string, so the segment disappears.
        /// </summary>
        private string GetEnv()
        {
            var env = _envHelper.GetEnvironmentVariable("TA_ENV");
            if (!string.IsNullOrEmpty(env))
                env = "-" + env.Replace("-", string.Empty);
            return env;
        }
    }
}
