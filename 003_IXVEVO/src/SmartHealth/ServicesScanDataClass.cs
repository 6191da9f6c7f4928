/*
 * Builds a snapshot of device, consent and enrollment state, compares it with the last snapshot
 * kept encrypted on disk, and sends it through an analytics session only when it differs.
 * StartMonitoringAnalyticsConsent drives the work: after a start delay, each cycle checks consent,
 * builds current data with GetCurrentData, loads the previous one with GetLastData, and on a
 * change calls CollectDataclass and then SaveDataClass, so the file is rewritten only after a
 * successful send. Cycles repeat every 24 hours until StopMonitoringAnalyticsConsent cancels the
 * shared static token. EnvironmentInfo decides from a machine-level environment variable whether
 * the machine counts as production, treating empty, unknown or failing input as production.
 */
using System;
using System.Linq;
using IXVEVO.Analytics.DataClass;
using IXVEVO.Analytics.Sampling;
using IXVEVO.Analytics.Session;
using IXVEVO.Analytics.Emitters;
using IXVEVO.SmartHealthLib;
using IXVEVO.SmartHealthLib.Enums;
using IXVEVO.SmartHealthLib.Utils;
using IXVEVO.SmartHealth.Consent;
using IXVEVO.SmartHealth.Utils;
using System.IO;
using Newtonsoft.Json;
using IXVEVO.SmartHealth;
using System.Threading.Tasks;
using log4net;
using IXVEVO.SmartHealthSupportTelemetry;
using System.Threading;

namespace IXVEVO.SmartHealth
{
    /// <summary>
    /// The class-level attribute describes the event type that CollectDataclass registers with the
    /// session by passing this type.
    /// </summary>
    [DataClassInfo(Name = "ServicesScan", Id = "10.74", Version = "1.0")]
    internal class ServicesScanDataClass : BaseDataClass
    {        
        public const string dataClassFileName = "ServicesScanDataClass.txt";
        /// <summary>
        /// GetLastData and SaveDataClass both join this folder with dataClassFileName, so the
        /// single file in it holds the snapshot that was last sent successfully.
        /// </summary>
        public static readonly string dataClassFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "IXVEVO", "IXVEVO TechPulse SmartHealth");
        private static readonly ILog LOG = LogManager.GetLogger(typeof(ServicesScanDataClass));
        /// <summary>
        /// These two fields are shared by every caller: ResetCancellationToken replaces both at
        /// each start, so a Stop call made before Start has no effect on the loop that Start then
        /// runs.
        /// </summary>
        private static CancellationTokenSource cancellationTokenSource = new CancellationTokenSource();
        private static CancellationToken cancellationToken;

        [DataClassFieldInfo("1", Type = "varchar(128)", Name = "ClientVersion")]
        public string ClientVersion { get; set; }

        [DataClassFieldInfo("2", Type = "varchar(128)", Name = "ActiveCarePopupConsent")]
        public string ActiveCarePopupConsent { get; set; }

        [DataClassFieldInfo("3", Type = "varchar(128)", Name = "PinType", Nullable = true)]
        public string PinType { get; set; }

        [DataClassFieldInfo("4", Type = "varchar(32)", Name = "PrivacySettingsAppPresent")]
        public string PrivacySettingsAppPresent { get; set; }

        [DataClassFieldInfo("5", Type ="varchar(32)", Name ="StandaloneServiceInstalled", Nullable =true)]
        public string StandaloneServiceInstalled { get; set; }

        [DataClassFieldInfo("6", Type = "varchar(128)", Name = "AllowTpEntitlementChecks", Nullable = true)]
        public string AllowTpEntitlementChecks { get; set; }

        [DataClassFieldInfo("7", Type = "varchar(128)", Name = "ServiceEntitlements")]
        public string ServiceEntitlements { get; set; }

        /// <summary>
        /// The converter also applies when this object is written to and read back from the cached
        /// file with JsonConvert, so the saved date round-trips in the same format.
        /// </summary>
        [DataClassFieldInfo("8", Nullable = false)]
        [JsonConverter(typeof(IXVEVO.Analytics.Helpers.WebEmitter.TouchpointAnalyticsClientDateTimeConverter))]
        public DateTime? BornOnDate { get; set; }

        [DataClassFieldInfo("9", Type = "varchar(128)", Name = "SystemID")]
        public string SystemID { get; set; }

        [DataClassFieldInfo("10", Type = "varchar(128)", Name = "TargetRegion")]
        public string TargetRegion { get; set; }

        [DataClassFieldInfo("11", Type = "varchar(128)", Name = "ManufacturedDate")]
        public string ManufacturedDate { get; set; }

        [DataClassFieldInfo("12", Type = "varchar(256)", Name = "DeviceID", Nullable = true)]
        public string DeviceID { get; set; }

        [DataClassFieldInfo("13", Type = "varchar(128)", Name = "ConsentRule")]
        public string ConsentRule { get; set; }

        [DataClassFieldInfo("14", Type = "varchar(128)", Name = "ClientEnrolled", Nullable = true)]
        public string ClientEnrolled { get; set; }

        [DataClassFieldInfo("15", Type = "varchar(128)", Name = "ClientEnrollments", Nullable = true)]
        public string ClientEnrollments { get; set; }

        /// <summary>
        /// Left null under necessary-only consent, as GetCurrentData shows.
        /// </summary>
        [DataClassFieldInfo("16", Nullable = true)]
        public int? SnoozeCounter { get; set; }

        /// <summary>
        /// Overriding equality comparison to detect changes in properties for this data class avoiding 
        /// reference type comparison
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public override bool Equals(object obj)
        {
            // Requires the exact same runtime type, so a null or a derived-type object never
            // counts as equal.
            if(obj == null || !GetType().Equals(obj.GetType()))
            {
                return false;
            }
            else
            {
                ServicesScanDataClass dataClassObj = (ServicesScanDataClass)obj;
                // Compares every stored field by value: string == compares contents, and nullable
                // == is true when both sides are null. The monitoring loop sends only when this
                // returns false, so a new field that is missing here would never trigger a send on
                // its own.
                if(dataClassObj.PinType == this.PinType &&
                    dataClassObj.ClientVersion == this.ClientVersion &&
                    dataClassObj.ActiveCarePopupConsent == this.ActiveCarePopupConsent &&
                    dataClassObj.PrivacySettingsAppPresent == this.PrivacySettingsAppPresent &&
                    dataClassObj.StandaloneServiceInstalled == this.StandaloneServiceInstalled &&
                    dataClassObj.AllowTpEntitlementChecks == this.AllowTpEntitlementChecks &&
                    dataClassObj.ServiceEntitlements == this.ServiceEntitlements &&
                    dataClassObj.BornOnDate == this.BornOnDate &&
					dataClassObj.SystemID == this.SystemID &&
					dataClassObj.TargetRegion == this.TargetRegion && 
					dataClassObj.ManufacturedDate == this.ManufacturedDate &&
                    dataClassObj.DeviceID == this.DeviceID &&
                    dataClassObj.ClientEnrollments == this.ClientEnrollments &&
                    dataClassObj.ClientEnrolled == this.ClientEnrolled &&
                    dataClassObj.ConsentRule == this.ConsentRule && 
                    dataClassObj.SnoozeCounter == this.SnoozeCounter)
                {
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// With allowNecessary true, device identity fields are still read, but the entitlement
        /// check, enrollment, device ID, snooze counter, standalone service and PIN type fields
        /// become "undefined" or null.
        /// </summary>
        private static ServicesScanDataClass GetCurrentData(bool allowNecessary = false)
        {
            ServicesScanDataClass dataClass = new ServicesScanDataClass();
            LOG.Debug($"Collecting services scan data class with AllowNecessary flag set to: {allowNecessary}");
            try
            {   
                // The consent model found here is stored as ConsentRule, so a change in the rule
                // outcome alone makes the snapshot differ and be sent.
                ConsentRuleEngine engine = new ConsentRuleEngine(false, false);
                engine.LoadRules(false);
                ConsentModel currentConsentModel = engine.DetermineConsentModelForDevice(false);
                string snrId =string.Empty; 
                string deviceId = string.Empty;
                // Only deviceId is used below; it is filled through the ref argument.
                DeviceInformation.GetSNRId(ref deviceId, ref snrId);
                dataClass.ClientVersion = Constants.SmartHealthCurrentVersion.ToString();
                dataClass.ActiveCarePopupConsent = DeviceInformation.IsActiveCareConsentAccepted().ToString();
				dataClass.PrivacySettingsAppPresent = DeviceInformation.IsPrivacySettingsAppPresent().ToString();
                // Each device value that is null, empty or whitespace is stored as "N/A", so these
                // fields are never null in a successfully built snapshot.
                dataClass.ServiceEntitlements = (string.IsNullOrWhiteSpace(DeviceInformation.ServiceEntitlements))
                                                    ? "N/A"
                                                    : DeviceInformation.ServiceEntitlements;
                dataClass.TargetRegion = (string.IsNullOrWhiteSpace(DeviceInformation.GetTargetRegion()))
                                            ? "N/A"
                                            : DeviceInformation.GetTargetRegion();
                dataClass.BornOnDate = DeviceInformation.BornOnDate;
                dataClass.SystemID = (string.IsNullOrWhiteSpace(DeviceInformation.GetProduct()))
                                        ? "N/A"
                                        : DeviceInformation.GetProduct();
                // Formatted as month and year, so a date in March 2021 gives "03-2021".
                dataClass.ManufacturedDate = (string.IsNullOrWhiteSpace(DeviceInformation.ManufacturedDate.ToString("MM-yyyy")))
                                                ? "N/A"
                                                : DeviceInformation.ManufacturedDate.ToString("MM-yyyy");
                dataClass.ConsentRule = currentConsentModel.ToString();
                // Under necessary-only consent "undefined" is not blank and is kept as is;
                // otherwise an empty enrollment string becomes "N/A".
                string clientEnrollments = allowNecessary ? "undefined": DeviceInformation.GetClientEnrollments();
                dataClass.ClientEnrollments = (string.IsNullOrWhiteSpace(clientEnrollments)) ? "N/A" : clientEnrollments;
                dataClass.AllowTpEntitlementChecks = allowNecessary? "undefined": ConsentManager.IsTPEntitlementsAllowed().ToString();
                dataClass.ClientEnrolled = allowNecessary?"undefined": DeviceInformation.GetTPEnrollState().ToString();
                dataClass.DeviceID = allowNecessary?"undefined":deviceId;
                dataClass.SnoozeCounter = allowNecessary?(int?)null: DeviceInformation.GetSnoozeCounterValue();

                dataClass.StandaloneServiceInstalled=allowNecessary?"undefined":DeviceInformation.StandaloneServiceInstalled.ToString();

                dataClass.PinType=allowNecessary?"undefined":DeviceInformation.PinType;
            }
            catch (Exception exc)
            {
                // On failure no object is returned, so a partly filled one is neither sent nor
                // saved.
                LOG.Error("Exception while attempting to collect latest data class: " + exc.Message);                
                dataClass = null;
            }
            return dataClass;
        }

        /// <summary>
        /// Starts from an empty instance, so when the file is missing or cannot be read, decrypted
        /// or parsed, the result has every field null. Because ServiceEntitlements is never null in
        /// current data, Equals then returns false and the next cycle sends. If deserialization
        /// itself returns null, Equals(null) is false with the same effect.
        /// </summary>
        private static ServicesScanDataClass GetLastData()
        {
            ServicesScanDataClass dataClass = new ServicesScanDataClass();
            try
            {
                string lastDataClassString = CryptoUtils.DecryptString(File.ReadAllText(Path.Combine(dataClassFolder, dataClassFileName)));
                dataClass = JsonConvert.DeserializeObject<ServicesScanDataClass>(lastDataClassString);
            }
            catch (Exception exc)
            {
                LOG.Debug("Error while attempting to collect last saved data class: " + exc.Message);
            }
            return dataClass;
        }

        /// <summary>
        /// Each step runs only when the previous one returned NoError, so the result is the first
        /// failing step's code or the SendEvents outcome; it stays GenericError only if a step
        /// throws. Exceptions propagate to the caller, where the monitoring loop logs them.
        /// </summary>
        public static AnalyticsResult CollectDataclass(ServicesScanDataClass data)
        {
            AnalyticsResult result = AnalyticsResult.GenericError;
            try
            {
                ConsentRuleEngine engine = new ConsentRuleEngine(false, false);
                engine.LoadRules(true);
                engine.DetermineConsentModelForDevice(false);
               
                // Events go out through a named-pipe emitter, with the client version as the
                // session version.
                AnalyticsSession session = new AnalyticsSession("IXVEVO Services Scan", Constants.SmartHealthCurrentVersion.ToString(), DataEmitterType.NamedPipe, "", "initiated_default_setting", "Development");
                result  = session.RegisterDataClass(typeof(ServicesScanDataClass));
                if(result == AnalyticsResult.NoError)
                {
                    result = session.CollectEvent(data);
                    if(result == AnalyticsResult.NoError)
                    {
                        result = session.SendEvents();
                    }                    
                }
            }
            catch(Exception exc)
            {
                throw exc;
            }
            return result;
        }

        /// <summary>
        /// Data is serialized to JSON and then encrypted, replacing the whole file. If that fails,
        /// the file is blanked so the older snapshot is not compared against next time, which
        /// forces a resend; the method returns false whether or not the blanking works.
        /// </summary>
        private static bool SaveDataClass(ServicesScanDataClass data)
        {
            bool success = false;
            try
            {
                string writeString = CryptoUtils.EncryptString(JsonConvert.SerializeObject(data));
                File.WriteAllText(Path.Combine(dataClassFolder, dataClassFileName), writeString); 
                success = true;
            }
            catch (Exception exc)
            {
                LOG.Error("Exception while attempting to save data class: " + exc.Message);
                try
                {
                    File.WriteAllText(Path.Combine(dataClassFolder, dataClassFileName), string.Empty);
                    LOG.Info("Resetting cached data class file");
                }
                catch (Exception resetExc)
                {
                    LOG.Error("Exception while attempting to reset data class file: " + resetExc.Message);
                }
            }
            return success;
        }

        private const int MonitorAnalyticsConsentInterval = 86400; //86400sec = 24hrs
        /// <summary>
        /// In seconds, passed to TimeSpan.FromSeconds before the first cycle.
        /// </summary>
        private const int DelayedStartInterval= 60;
        
        public static async Task StartMonitoringAnalyticsConsent()
        {
            // A fresh token for each start, so a source cancelled by an earlier Stop does not end
            // this loop at once.
            ResetCancellationToken();
            // This wait and the one at the end of the loop are outside the try, so a cancellation
            // during either makes Task.Delay throw and ends the task as cancelled instead of being
            // logged.
            await Task.Delay(TimeSpan.FromSeconds(DelayedStartInterval), cancellationToken);            
            while (true)
            {
                try
                {
                    // Catches a cancellation requested after a delay had already completed.
                    if (cancellationToken.IsCancellationRequested)
                        break;
                    AnalyticsConsentStatus consent = IXVEVO.SmartHealth.Consent.ConsentManager.IsConsentToCollectDataProvided();
                    // None and Undefined skip collection; any other status collects, and only
                    // AllowNecessary gives the reduced snapshot.
                    if(consent == AnalyticsConsentStatus.None || consent == AnalyticsConsentStatus.Undefined)
                    {
                        HelperFunctionsLib.SetTelemetryStatus("ConsentForDataCollection", false);
                        LOG.Debug($"No consent to collect analytics, will continue monitoring for changes to analytics consent");
                    }
                    else
                    {
                        HelperFunctionsLib.SetTelemetryStatus("ConsentForDataCollection", true);
                        ServicesScanDataClass lastData = GetLastData();
                        // Previous data is read before the current data is built; both are needed
                        // for the change check below.
                        ServicesScanDataClass data = GetCurrentData(consent == AnalyticsConsentStatus.AllowNecessary);
                        // A null result from GetCurrentData goes to the same branch as unchanged
                        // data, so failed collection and no change both report false.
                        if (data != null && !data.Equals(lastData))
                        {
                            LOG.Debug("New data class event detected, attempting to send event to TAC");
                            AnalyticsResult sent = CollectDataclass(data);
                            // DataCollectionStep becomes true only when the send and the save both
                            // succeed.
                            if (sent == AnalyticsResult.NoError)
                            {
                                bool saved = SaveDataClass(data);
                                HelperFunctionsLib.SetTelemetryStatus("DataCollectionStep", saved);
                            }
                            else
                            {
                                HelperFunctionsLib.SetTelemetryStatus("DataCollectionStep", false);
                            }
                        }
                        else
                        {
                            HelperFunctionsLib.SetTelemetryStatus("DataCollectionStep", false);
                            LOG.Debug("No new event in data class, skipping collection attempt");
                        }
                    }
                }
                catch(Exception exc)
                {
                    // Exceptions from consent checks or CollectDataclass end up here and the loop
                    // carries on to the next cycle.
                    LOG.Error("Exception while attempting to collect and send data class: " + exc.Message);                    
                }
                finally
                {
                    // Runs after every cycle, including failed ones.
                    LoggingUtil.ReinitLogging();
                }
                // Support telemetry starts after each cycle whenever it is enabled, regardless of
                // analytics consent. It is outside the try, so an exception here ends the loop.
                if (SupportTelemetry.Instance.TelemetrySupportConfig.IsTelemetrySupportEnabled)
                {
                    SupportTelemetry.Instance.InitiateTelemetry();
                }
                LOG.Debug($"Will attempt to collect data class in 24 hours");
                await Task.Delay(TimeSpan.FromSeconds(MonitorAnalyticsConsentInterval), cancellationToken);
            }
        }
        
        /// <summary>
        /// Cancels the current source; the loop stops at its next delay or cancellation check.
        /// </summary>
        public static void StopMonitoringAnalyticsConsent()
        {
            LOG.Debug("Stopping monitoring of analytics consent");
            cancellationTokenSource.Cancel();
        }

        private static void ResetCancellationToken()
        {
            cancellationTokenSource = new CancellationTokenSource();
            cancellationToken = cancellationTokenSource.Token;
        }
    }

    /// <summary>
    /// The names are stored in lower case, and callers lowercase their input before comparing
    /// against them.
    /// </summary>
    internal class EnvironmentInfo
    {
        public static readonly string PRODUCTION_ENV = "production";
        public static readonly string STABLE_ENV = "stable";
        public static readonly string STAGING_ENV = "staging";
        public static readonly string DEV_ENV = "dev";
        public static readonly string SMARTHEALTH_ENV_NAME = "HPSMARTHEALTH_ENV";

        public static readonly string[] AllowedEnvironments = new string[]
        {
            PRODUCTION_ENV,
            STABLE_ENV,
            STAGING_ENV,
            DEV_ENV
        };

        /// <summary>
        /// Reads only the machine-level scope, so values set for the process or user are ignored;
        /// an unset variable gives null.
        /// </summary>
        public static string GetEnvironmentVarByName(string varName)
        {
            return Environment.GetEnvironmentVariable(varName, EnvironmentVariableTarget.Machine);
        }

        /// <summary>
        /// Traces: null or "" gives true; "Staging" is allowed and lowercases to "staging", giving
        /// false; "PRODUCTION" gives true; "qa" is not allowed and gives true. Only a recognized
        /// non-production name returns false.
        /// </summary>
        public static bool IsProductionEnvironment(string environment)
        {
            try
            {
                if (string.IsNullOrEmpty(environment))
                {
                    return true;
                }

                if (IsAllowedAndValidEnvironment(environment))
                {
                    environment = environment.ToLower();
                    if (environment == PRODUCTION_ENV)
                    {
                        return true;
                    }

                    return false;
                }

                return true;
            }
            catch
            {
                //We will still considered this as Production environment to make sure analytics
                //will work on PROD so that KPI's are not impacted in case of any exception is occured.
                return true;
            }
        }

        /// <summary>
        /// Looks up the variable named by SMARTHEALTH_ENV_NAME, so an unset variable counts as
        /// production.
        /// </summary>
        public static bool IsProductionEnvironment()
        {
            try
            {
                return IsProductionEnvironment(EnvironmentInfo.GetEnvironmentVarByName(EnvironmentInfo.SMARTHEALTH_ENV_NAME));
            }
            catch
            {
                //We will still considered this as Production environment to make sure analytics
                //will work on PROD so that KPI's are not impacted in case of any exception is occured.
                return true;
            }
        }

        public static bool IsAllowedAndValidEnvironment(string environmentName)
        {
            // Matching ignores case but does not trim, so "Dev" passes while " dev" fails and is
            // then treated as production by the callers.
            return string.IsNullOrWhiteSpace(environmentName) == false && string.IsNullOrEmpty(environmentName) == false && AllowedEnvironments.Contains(environmentName.ToLower());
        }
    }
}
