/*
 * Runs a device discovery call: it reads the device's SNR identifiers, picks a CPIN request when a
 * CPIN toggle is on and the enrollment config yields a CPIN, and otherwise sends a DPIN request,
 * then POSTs the JSON through HttpProxy. Telemetry flags are recorded along the way. On an HTTP
 * 200 the body is parsed: its service_map_data part is kept in a static field shared by all
 * instances, and the rest is deserialized into the returned result.
 */
using System;
using System.Net.Http;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using System.Net;
using System.Threading.Tasks;
using System.Threading;
using IXVEVO.SmartHealthLib.Proxy;
using IXVEVO.SmartHealthLib.Utils;
using IXVEVO.SmartHealth;
using IXVEVO.SmartHealth.Enrollment;
using IXVEVO.SmartHealthSupportTelemetry;

namespace IXVEVO.SmartHealthLib
{
    /// <summary>
    /// To check with peripheral service
    /// </summary>
    internal class DeviceULRCheck
    {
        #region Constants

        /// <summary>
        /// Device ULR End-Points for Different Production Servers.
        /// </summary>
        /// 
        public static string DEV_BASE_SERVER = "https://dev-discovery.daas-pipeline.example/v2/services";
        public static string PRODUCTION_BASE_SERVER = "https://discovery.daas.example/v2/services";
        public static string STAGING_BASE_SERVER = "https://staging-discovery.daas.example/v2/services";

        // Holds the raw service map data
        public static string rawservice_map_data;
        #endregion

        #region Member

        /// <summary>
        /// One static logger is shared by every instance.
        /// </summary>
        private static readonly log4net.ILog LOG = log4net.LogManager.GetLogger(typeof(DeviceULRCheck));
        /// <summary>
        /// The endpoint given to the constructor is always used for DPIN requests, and for CPIN
        /// requests only when the enrollment config yields no URL.
        /// </summary>
        private string requestPath = String.Empty;
        private CancellationToken cancelToken;
        #endregion

        /// <summary>
        /// DeviceULRCheck constructor
        /// </summary>
        /// <param name="requestUrl"></param>
        public DeviceULRCheck(string requestUrl)
        {
            this.requestPath = requestUrl;

            // Starts as CancellationToken.None, which can never be cancelled, until
            // SetCancellationToken replaces it.
            cancelToken = CancellationToken.None;
        }

        public void SetCancellationToken(CancellationToken cancellationToken)
        {
            cancelToken = cancellationToken;
        }

        /// <summary>
        /// Do device discovery
        /// </summary>
        /// <returns>DeviceURLResponseResult</returns>
        public async Task<DeviceURLResponseResult> DoDeviceDiscovery()
        {
            LOG.Info("Going for Discovery....");
            // This object is returned in every case, including non-200 responses and JSON
            // failures, so callers must check ResponseCode and whether ResponsePayload was set.
            DeviceURLResponseResult responseResult = new DeviceURLResponseResult();

            try
            {
                string snrIdWithoutLocalization = string.Empty;
                string snrId = string.Empty;
                // Both identifiers are filled through ref parameters, and both reach the request
                // builders below.
                DeviceInformation.GetSNRId(ref snrId, ref snrIdWithoutLocalization);

                dynamic response = null;

                var strCpin = string.Empty;

                // Either toggle is enough to try CPIN, and CpinSupportOn telemetry records which
                // branch ran.
                if (ConfigManager.GetInstance().ManifestObject.Configuration.CpinSupportToggle == 1 || DeviceInformation.RegCpinToggleOn())
                {
                    LOG.Info("CPIN Support toggle is on");
                    if (IXVEVO.SmartHealth.Enrollment.EnrollmentManager.EnrollConfigExist())
                    {
                        LOG.Info("DoDeviceDiscovery::Enroll Config Exists");
                        // If no enrollment config exists, strCpin stays empty, so the request
                        // below falls back to DPIN even with CPIN support on.
                        strCpin = IXVEVO.SmartHealth.Enrollment.EnrollmentManager.GetCpinFromEnrollConfig(true);
                    }
                    else
                    {
                        LOG.Info("DoDeviceDiscovery::Enroll Config Doest not Exists");
                    }
                    HelperFunctionsLib.SetTelemetryStatus("CpinSupportOn", true);
                }
                else
                {
                    HelperFunctionsLib.SetTelemetryStatus("CpinSupportOn", false);
                }

                // For example, a toggle that is on but has no enrollment config, or a config that
                // returns an empty CPIN, takes the DPIN branch.
                if (!string.IsNullOrEmpty(strCpin))
                {
                    LOG.Info("Enroll Config & cpin is available so discovery going with cpin");
                    // An endpoint derived from the enrollment config URL takes precedence. An
                    // empty result falls back to requestPath.
                    var url = EnrollmentManager.GenerateDiscoveryEndpointFromUrl(EnrollmentManager.GetUrlFromEnrollConfig());
                    string discoveryPath = string.Empty;
                    if (!string.IsNullOrEmpty(url))
                    {
                        discoveryPath = url;
                    }
                    else
                    {
                        discoveryPath = this.requestPath;
                    }
                    LOG.Debug("Discovery Endpoint : " + discoveryPath);
                    LOG.Info("Enroll Config Exist so discovery going with cpin");
                    responseResult.RequestAuthority = IXVEVO.SmartHealth.DeviceULR.ULRRequestType.CPIN;
                    HelperFunctionsLib.SetTelemetryStatus("DSWithCPIN", true);
                    // The response is dynamic, so StatusCode and Content are resolved at run time.
                    response = await HttpProxy.PostRequest(
                        discoveryPath, DeviceULRRequest.CreateCPINRequest(strCpin, snrId, snrIdWithoutLocalization).ToJson());
                }
                else
                {
                    LOG.Info("Enroll Config does not Exist or cpin is empty so discovery going with dpin");
                    responseResult.RequestAuthority = IXVEVO.SmartHealth.DeviceULR.ULRRequestType.DPIN;
                    HelperFunctionsLib.SetTelemetryStatus("DSWithDPIN", true);
                    // The SNR ID is passed for both of the first two arguments.
                    response = await HttpProxy.PostRequest(
                        this.requestPath, DeviceULRRequest.CreateDPINRequest(snrId, snrId, snrIdWithoutLocalization).ToJson());
                }

                // Records true only for status 200.
                HelperFunctionsLib.SetTelemetryStatus("VerifyDSSuccess", response.StatusCode == HttpStatusCode.OK);

                // The status is stored for every response. A 404, for example, gives ResponseCode
                // 404 and no payload.
                responseResult.ResponseCode = (int)response.StatusCode;

                if (response.StatusCode == HttpStatusCode.OK)
                {
                    // The body is read only for status 200.
                    var content = response.Content.ReadAsStringAsync().Result;
                    if (DeviceInformation.IsQALoggingToggleON())
                    {
                        LOG.Debug(string.Format("Discovery Payload : {0}", content));
                    }

                    // Assign content string for raw servicemap data
                    rawservice_map_data = ((JObject)JObject.Parse(content))["service_map_data"].ToString(Formatting.None);

                    // The full discovery body is also handed to support telemetry, but only when
                    // that support is enabled.
                    if (SupportTelemetry.Instance.TelemetrySupportConfig.IsTelemetrySupportEnabled)
                    {
                        SupportTelemetry.Instance.ServiceMapData = content;
                    }

                    // The payload is set only on this path. A parse failure here or in the
                    // service_map_data step above jumps to the catch.
                    responseResult.ResponsePayload =
                        DeviceULRResponsePayload.Deserialize(content);
                }
            }
            catch (JsonException ex)
            {
                // Only JsonException is caught, and other exceptions propagate to the caller. By
                // this point ResponseCode has already been set from the response.
                LOG.Error(string.Format("Unable to parse response:{0}", ex));
                IXVEVO.SmartHealthLib.Utils.HelperFunctionsLib.SetTelemetryStatus("DSFailedWithException", false);
            }

            return responseResult;
        }
    }
}
