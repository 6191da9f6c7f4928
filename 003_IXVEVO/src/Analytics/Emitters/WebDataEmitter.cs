/*
 * Uploads telemetry payloads over HTTP and keeps the local consent record they depend on.
 * SendEvents merges new data-class events with events recovered from earlier failed uploads and
 * wraps the payload with the current consent record. It then compresses and Base64-encodes the
 * result into a put-record request and PUTs it as JSON to the configured URL. A confirmed upload
 * is saved to the outbox folder; a failed one goes to the failed folder with a try count in its
 * name, which the next send reads back, resends and deletes, dropping files that reached the
 * limit. A first read creates a default consent record, and a permission change rewrites it and
 * sends a consent event along the same path.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Web;
using IXVEVO.Analytics.Consent;
using IXVEVO.Analytics.DataClass;
using IXVEVO.Analytics.Exceptions;
using IXVEVO.Analytics.Helpers;
using IXVEVO.Analytics.Helpers.WebEmitter;
using IXVEVO.Analytics.Helpers.WebEmitter.Request;
using IXVEVO.Analytics.Model;
using IXVEVO.Analytics.Security.Cryptography;
using IXVEVO.Analytics.Session;
using IXVEVO.NetworkProxy;
using IXVEVO.NetworkProxy.Http;
using IXVEVO.NetworkProxy.Http.Headers;

using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;

namespace IXVEVO.Analytics.Emitters
{
    /// <summary>
    /// Fields other than _failedRetryCount are readonly and set in the constructor;
    /// _failedRetryCount carries state from GetFailedEvents to the failed-file name chosen later in
    /// the same SendEvents call.
    /// </summary>
    internal class WebDataEmitter : IEmitter, IEmitterAnalytics, IEmitterConsent
    {
        //members
        private readonly AppInstallationUuidHelper _appInstallationUuid;

        private readonly CloudConfigHelper _cloudConfig;
        private readonly HPAppsHelper _hpAppsHelper;
        private readonly AppSession _appSession;
        private readonly PayLoadConvertHelper _payLoadConversion;
        private readonly string _appDataDirName = string.Empty;
        private readonly string _serverUrl = string.Empty;
        /// <summary>
        /// Failed files whose name already carries a try count at or above this limit are deleted
        /// unsent; GetMaxFailedFileRetry keeps it at 2 or more.
        /// </summary>
        private readonly int _maxFailedFileRetry;
        // The highest try count among the failed files resent by the current send.
        private int _failedRetryCount;

        /// <summary>
        /// Log
        /// </summary>
        private static readonly log4net.ILog LOG = log4net.LogManager.GetLogger(typeof(WebDataEmitter));

        /// <summary>
        /// Custom request timeout
        /// </summary>
        public TimeSpan Timeout { get; set; } = TimeSpan.FromSeconds(100);

        /// <summary>
        /// Defines the emitter type Data or Web
        /// </summary>
        public DataEmitterType EmitterType { get { return DataEmitterType.Web; } }

        //constructor
        internal WebDataEmitter(AppSession appSession)
        {
            string appName = appSession.AppName;
            _appSession = appSession;
            // The app data folder is the root of the telemetry outbox and failed folders.
            _appDataDirName = ApplicationHelper.ApplicationDataFolder(appName);
            _cloudConfig = CloudConfigHelper.GetInstance(appName);

            _hpAppsHelper = new HPAppsHelper(_cloudConfig, "providers.HPApps.configs");
            _payLoadConversion = new PayLoadConvertHelper(appSession, DataEmitterType.Web, _hpAppsHelper?.HPApps);
            _appInstallationUuid = AppInstallationUuidHelper.LoadViaAppName(appName);
            // The upload URL comes from cloud config, with a built-in default when the key is
            // absent.
            _serverUrl = _cloudConfig.ReadData<string>("transfer.kinesisOpenURL") ?? "https://telemetry-upload.example/windows/u";
            // The retry limit is read once here, so a config change is seen only by a new emitter.
            _maxFailedFileRetry = GetMaxFailedFileRetry();
        }

        /// <summary>
        /// Send data calss events to emit the data
        /// </summary>
        /// <param name="dcEvents"></param>
        /// <returns>AnalyticsResult</returns>
        public AnalyticsResult SendEvents(List<DataClass.BaseDataClass> dcEvents)
        {
            // GetFailedEvents runs first, as an argument: it resets _failedRetryCount, renames the
            // failed files it reads and removes them, so from here on their events exist only in
            // this payload.
            var payloads = _payLoadConversion.ConvertToPayload(dcEvents,GetFailedEvents());
            // An empty payload is reported as the data class not being authorized for this app;
            // nothing is sent or saved.
            if (string.IsNullOrEmpty(payloads))
            {
                return AnalyticsResult.DataclassIsNotAuthorizedForThisApplication;
            }

            FileSystemHelper file = null;
            AnalyticsResult result;
            KinesisPutRecordResponse response;
            try
            {
                response = PutRecord(CreateKinesisPutRecordRequest(payloads));
            }
            catch (Exception ex)
            {
                // The failed files read into the payload are deleted already, so a request that
                // cannot be made or sent (offline, no consent record) is a failed upload that
                // keeps them.
                LOG.Error(string.Format("Error in WebDataEmitter::SendEvents()'.Exception :: '{0}'", ex));
                response = new KinesisPutRecordResponse();
            }
            // Success needs all three: HTTP 200 plus a sequence number and a shard id parsed from
            // the body; a default response from the catch above has none of them.
            if (response.HttpStatusCode == HttpStatusCode.OK &&
                response.SequenceNumber != null &&
                response.ShardId != null)
            {
                // A confirmed payload is still kept, written to the outbox under a timestamped
                // unique name.
                file = new CryptographyDataProtection(_appSession.AppName,
                           Path.Combine(_appDataDirName,
                                        "telemetry",
                                        "outbox",
                                        ApplicationHelper.UniqueFileName("json", ApplicationHelper.UnixTimestampInUtc())));
                result = AnalyticsResult.Success;
            }
            else
            {
                // The trailing count (1, or the try count of the failed files resent now) is what
                // GetFailedEvents reads back from the second underscore-separated part of the file name.
                file = new CryptographyDataProtection(_appSession.AppName,
                               Path.Combine(_appDataDirName,
                                            "telemetry",
                                            "failed",
                                            ApplicationHelper.UniqueFileName("json", ApplicationHelper.UnixTimestampInUtc(), Math.Max(1, _failedRetryCount))));
                result = AnalyticsResult.DataUploadError;
            }

            // Convert.ToBoolean turns a null result into false, so a false or null save only logs
            // a warning; the returned result still reflects the upload.
            if (Convert.ToBoolean(file?.CreateOrUpdate(payloads)))
            {
                LOG.Info("Successfully saved data at path :: " + file?.FileFullName);
            }
            else
            {
                LOG.Warn("Unable to saved data at path :: " + file?.FileFullName);
            }

            return result;
        }

        /// <summary>
        /// WebDataEmitter doesn't support this method
        /// </summary>
        /// <returns>AnalyticsResult.Success</returns>
        public AnalyticsResult SendRegistration(IEnumerable<BaseDataClass> registrationClasses)
        {
            return AnalyticsResult.Success;
        }
        #region Consent handling
        /// <summary>
        /// Creates a default consent file on first use and then reads it back through a recursive
        /// call. A consent file that cannot be written gives GenericError.
        /// </summary>
        public AnalyticsResult GetConsent(out string ConsentObjectString)
        {
            string appName = _appSession.AppName;
            FileSystemHelper file = new FileSystemHelper(ConsentRecordHelper.GetPath(appName));
            if (file.Exists())
            {
                ConsentObjectString = file.ReadAllText();
                return AnalyticsResult.Success;
            }
            else //generate the consent file
            {
                // The default record uses a new ProcessingPermissions instance, so its
                // process_data and processing_permissions come from that object's defaults.
                WriteConsentObject(appName, new ProcessingPermissions());
                if (!file.Exists())
                {
                    ConsentObjectString = string.Empty;
                    return AnalyticsResult.GenericError;
                }
                // The file was just confirmed to exist, so this call takes the read branch above.
                return GetConsent(out ConsentObjectString);
            }
        }

        /// <summary>
        /// Returns the PrivacyDocuments json
        /// </summary>
        /// <param name="documents"></param>
        /// <returns></returns>
        public AnalyticsResult GetPrivacyDocuments(out string documents)
        {
            var result = GetConsent(out string consentObjectString);
            if (result == AnalyticsResult.Success)
            {
                // The stored record is parsed, and only its privacy_documents part is serialized
                // back to JSON; any GetConsent failure gives an empty string and GenericError.
                var obj = ConsentObject.FromJson(consentObjectString);
                documents = obj.PrivacyDocuments.ToJson();
                return AnalyticsResult.Success;
            }
            documents = "";
            return AnalyticsResult.GenericError;

        }
        public AnalyticsResult SetConsent(ProcessingPermissions permissions)
        {
            // Reading first also creates the default record on a first run, so the first change is
            // compared against that default.
            AnalyticsResult getConsentResult = GetConsent(out string consentObjectString);
            if (getConsentResult != AnalyticsResult.Success)
            {
                return getConsentResult;
            }

            var currentConsentObject = ConsentObject.FromJson(consentObjectString);
            // Unchanged permissions end here: no new record is written and no event is sent.
            if (currentConsentObject.ProcessingPermissions.Equals(permissions))
            {
                return AnalyticsResult.Success;
            }


            // A change rewrites the whole record with a new consent id, timestamp and hash, then
            // sends it as a DeviceConsentDataClass. The upload result becomes this method's
            // result, and GetFailedEvents also runs for this send.
            var consentObject = WriteConsentObject(_appSession.AppName, permissions);
            var consentDataClass = new DeviceConsentDataClass(consentObject);
            return SendEvents(new List<BaseDataClass> { consentDataClass });
        }


        /// <summary>
        /// Builds the consent record as a JObject, hashes it, overwrites the record file and
        /// returns the same content parsed into a ConsentObject. Managed, tenant, scope and the
        /// privacy document addresses are fixed values.
        /// </summary>
        private ConsentObject WriteConsentObject(string appName, ProcessingPermissions permissions)
        {
            JObject consentObject = new JObject();
            consentObject["device_serial_number"] = UnitHeader.GetSerialNumber(appName);
            // The format ends in a literal Z, so the time written is UTC.
            consentObject["timestamp"] = DateTime.UtcNow.ToString(ConsentObject.DateTimeFormatString);
            consentObject["country_code"] = UnitHeader.GetCountryCode();
            consentObject["process_data"] = permissions.ProcessData();
            consentObject["managed"] = false;
            consentObject["tenant"] = "Individual";
            consentObject["consent_source"] = appName;
            // Both nested objects are round-tripped through their ToJson text so they land as JSON
            // objects rather than strings; the cast expects each ToJson to yield an object.
            consentObject["processing_permissions"] = (JObject)JsonConvert.DeserializeObject(permissions.ToJson());
            consentObject["privacy_documents"] = (JObject)JsonConvert.DeserializeObject(new PrivacyDocuments
            {
                PrivacyDocumentURL = "https://www.vendor.example/privacy",
                WarrantyDocumentURL = "http://www.telemetry.example",
                TelemetryDocumentURL = "http://www.vendor.example/go/orderdocuments"
            }.ToJson());
            consentObject["consent_id"] = Guid.NewGuid().ToString();
            consentObject["appid"] = AppInstallationUuidHelper.LoadViaAppName(appName).InstallationUuid.ToString();
            consentObject["cnstscope"] = "Application";

            // The hash covers every key set above; hash itself is added only afterwards, so it is
            // not part of its own input.
            string hash = ConsentRecordHelper.GetHash(consentObject);
            consentObject["hash"] = hash;

            FileSystemHelper file = new FileSystemHelper(ConsentRecordHelper.GetPath(appName));
            // The write result is not checked here; GetConsent detects a failed write by the file
            // being absent.
            file.CreateOrUpdate(consentObject.ToString());
            // Parsing the written text gives callers the same values the file holds, hash
            // included; FromJson gives null if that parse fails.
            return ConsentObject.FromJson(consentObject.ToString());

        }

        #endregion

        #region web functions
        /// <summary>
        /// Every payload is tied to the current consent record; without one, this throws
        /// ConsentLinkException and the send counts as failed.
        /// </summary>
        private KinesisPutRecordRequest CreateKinesisPutRecordRequest(string pMessage)
        {
            {
                AnalyticsResult result = GetConsent(out string consentObjectString);
                if (result != AnalyticsResult.Success)
                {
                    throw new ConsentLinkException("Couldn't associate event payload with consent");
                }

                ConsentObject consentObject = ConsentObject.FromJson(consentObjectString);

                //header format with no header
                var messageWithConsent = WebRecordFormatHelper.FormatNoHeader(pMessage, consentObject);

                string finalMessage = messageWithConsent.ToString();

                // The final text is UTF-8 encoded, compressed and Base64-encoded into Data;
                // ToArray copies the compressed bytes before the streams are disposed.
                using (MemoryStream payloadMemory = new MemoryStream(Encoding.UTF8.GetBytes(finalMessage)))
                using (MemoryStream compressedPayload = CompressionHelper.Compress(payloadMemory))
                {
                    // A new GUID partition key for each request means records are not grouped by
                    // any stable key.
                    return new KinesisPutRecordRequest
                    {
                        Data = Convert.ToBase64String(compressedPayload.ToArray()),
                        PartitionKey = Guid.NewGuid().ToString()
                    };
                }
            }
        }

        public KinesisPutRecordResponse PutRecord(KinesisPutRecordRequest putRequest)
        {
            // Only a 200 response has its body parsed; any other status returns a new response
            // whose other fields keep their defaults, plus the request id and status, which
            // SendEvents treats as a failure.
            KinesisPutRecordResponse response = new KinesisPutRecordResponse();
            (string requestId, HttpStatusCode statusCode, string responseContent) = PUT(JsonConvert.SerializeObject(putRequest));
            if (statusCode == HttpStatusCode.OK)
            {
                response = JsonConvert.DeserializeObject<KinesisPutRecordResponse>(responseContent);
            }

            response.RequestId = requestId;
            response.HttpStatusCode = statusCode;
            return response;
        }

        /// <summary>
        /// Get failed event file records and return the event data so that same can be processed.
        /// </summary>
        /// <returns>List of base64 string</returns>
        private IEnumerable<string> GetFailedEvents()
        {
            IEnumerable<string> result = null;
            Dictionary<string, bool> failedFileskeyValues = null;
            // Reset on each call, so the count reflects only the files read for this send.
            _failedRetryCount = 0;
            try
            {
                failedFileskeyValues = new Dictionary<string, bool>();
                DirectoryInfo failedDirInfo = new DirectoryInfo(Path.Combine(_appSession.AppName, Path.Combine(_appDataDirName, "telemetry", "failed")));
                if (failedDirInfo.Exists && failedDirInfo.GetFiles()?.Length > 0)
                {
                    IEnumerable<FileInfo> failedFiles = failedDirInfo.GetFiles();
                    foreach (FileInfo failedFile in failedFiles ?? Enumerable.Empty<FileInfo>())
                    {
                        FileSystemHelper failedFileSys = null;
                        try
                        {
                            if (failedFile.Exists)
                            {
                                failedFileSys = new CryptographyDataProtection(_appSession.AppName, failedFile);

                                // File names are split on underscores: the first part is kept as
                                // the base name and the second is parsed as the try count, with a
                                // missing or non-numeric count parsing as 0.
                                var fileSplit = failedFileSys.GetFileName()?.Split("_".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
                                string retrycount = fileSplit.ElementAtOrDefault(1);
                                int.TryParse(retrycount, out int count);
                                // For example, with a limit of 5 a file whose count is 5 or more
                                // is only queued for deletion, while one at 2 is read, resent and
                                // renamed with count 3.
                                if (count >= _maxFailedFileRetry)
                                {
                                    LOG.Info(failedFileSys.FileFullName + " file data upload attempted is exceed, so deleting file.");
                                    failedFileskeyValues[failedFileSys.FileFullName] = true;
                                    continue;
                                }
                                string failEventContent = failedFileSys.ReadAllText();
                                if (!string.IsNullOrEmpty(failEventContent))
                                {
                                    // Recovered events are the string values under events.data in
                                    // the saved payload, appended after any gathered from earlier
                                    // files.
                                    IEnumerable<string> failedEvents = JObjectHelper.GetStringsFromToken(JToken.Parse(failEventContent), "events.data");
                                    if (failedEvents != null && failedEvents.Count() > 0)
                                    {
                                        result = (result ?? Enumerable.Empty<string>()).Concat(failedEvents).ToList();
                                        // The new name is the base part, an underscore, the count
                                        // plus one, then the file's extension.
                                        string fileName = string.Format("{0}_{1}{2}",
                                                                        fileSplit.ElementAtOrDefault(0),
                                                                        ++count,
                                                                        failedFileSys.GetFileExtension());
                                        failedFileSys.RenameFile(Path.Combine(failedFileSys.GetFileDirectory().FullName, fileName));
                                        _failedRetryCount = Math.Max(_failedRetryCount, count);
                                        // This key is read after the rename, on the assumption
                                        // that FileFullName now points to the new path. The file
                                        // is queued for deletion because its events are being
                                        // resent now, and a failed send writes them to a new
                                        // failed file, which carries this count.
                                        failedFileskeyValues[failedFileSys.FileFullName] = true;
                                    }
                                    else
                                    {
                                        LOG.Info("No event.data found in file " + failedFileSys.FileFullName + " , so deleting file.");
                                        failedFileskeyValues[failedFileSys.FileFullName] = true;
                                    }
                                }
                                else
                                {
                                    LOG.Info("No data found in file " + failedFileSys.FileFullName + " ,so deleting file.");
                                    failedFileskeyValues[failedFileSys.FileFullName] = true;
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // A file whose read, parse or rename throws is logged and not queued
                            // for deletion, and the loop continues with the next file.
                            LOG.Error(string.Format("Error in fethcing data from '{0}'.Exception :: '{1}'", failedFileSys?.FileFullName, ex));
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                // An error outside a single file, such as listing the folder, ends the scan; files
                // queued before it are still deleted below.
                LOG.Error(string.Format("Error in WebDataEmitter::GetFailedEvents()'.Exception :: '{0}'", exception));
            }

            FlushFailedFile(failedFileskeyValues);
            // When no events are recovered this gives an empty sequence, never null.
            return result ?? new string[0];
        }

        /// <summary>
        /// Flush failed data files
        /// </summary>
        /// <param name="failedFileskeyValues"></param>
        private void FlushFailedFile(Dictionary<string, bool> failedFileskeyValues)
        {
            foreach (KeyValuePair<string, bool> fileDetailsItem in failedFileskeyValues ?? Enumerable.Empty<KeyValuePair<string, bool>>())
            {
                try
                {
                    // Only entries marked true with a non-empty path are deleted; each delete
                    // failure is logged and does not stop the others.
                    if (fileDetailsItem.Value && !string.IsNullOrEmpty(fileDetailsItem.Key))
                    {
                        var fileSys = new FileSystemHelper(fileDetailsItem.Key);
                        fileSys.Delete();
                    }
                }
                catch (Exception ex)
                {
                    LOG.Warn("Unable to delete file '" + fileDetailsItem.Key + "'Error :: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Get the max retries for failed file, if setting is missing in cloud then it will be default to 5;
        /// </summary>
        /// <returns>Max Retry Attempt</returns>
        private int GetMaxFailedFileRetry()
        {
            // A value of 1 or less becomes 2; for example 0 or 1 give 2, while 3 stays 3.
            int? maxRetryAttempts = _cloudConfig.ReadData<int?>("transfer.maxFailedFileRetry");
            if (!maxRetryAttempts.HasValue)
            {
                maxRetryAttempts = 5;
            }
            else if (maxRetryAttempts.Value <= 1)
            {
                maxRetryAttempts = 2;
            }

            return maxRetryAttempts.Value;
        }

        /// <summary>
        /// Sends the serialized request synchronously, blocking on the async calls, and returns the
        /// request id header, the status and the body of a successful response.
        /// </summary>
        private (string requestId, HttpStatusCode statusCode, string responseContent) PUT(string content)
        {
            RequestHeaderType[] headers = new[]
            {
                new RequestHeaderType(HttpRequestHeader.Accept, new[] { new MediaTypeWithQualityHeaderValue("application/json").ToString() })
            };

            HttpProxyClient httpProxyClient = new HttpProxyClient(headers);
            httpProxyClient.ProxiesOrder = new[] { ProxiesType.All };
            // Each call builds a new client with the emitter's current Timeout, which is 100
            // seconds unless changed.
            httpProxyClient.Timeout = Timeout;

            StringContent stringContent = new StringContent(content, Encoding.UTF8, "application/json");
            var response = httpProxyClient.PutAsync(_serverUrl, stringContent).GetAwaiter().GetResult();
            try
            {
                // The body is read only for a success status; otherwise it is empty.
                string responseContent = response?.IsSuccessStatusCode == true ? response.Content.ReadAsStringAsync().GetAwaiter().GetResult() : "";
                string requestId = string.Empty;
                // The request id is the first value of the x-amzn-RequestId header and stays empty
                // when that header is absent.
                if (response?.Headers.TryGetValues("x-amzn-RequestId", out var values) == true)
                {
                    requestId = values.First();
                }

                // With no response object the status falls back to default, numeric 0, which
                // PutRecord and SendEvents treat as not OK.
                return (requestId, response?.StatusCode ?? default, responseContent);
            }
            finally
            {
                // The response is disposed only after its body and headers have been read.
                response?.Dispose();
            }
        }
        #endregion
    }

}
