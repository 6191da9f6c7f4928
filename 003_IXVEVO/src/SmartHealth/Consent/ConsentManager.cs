/*
 * Decides whether the service may run by reading consent values under a machine policy registry
 * key and combining them with per-platform consent determiners and a config-driven rule engine.
 * StartMonitoringConsent loops until cancelled; each pass checks the data-transfer flags, settles
 * a consent model and builds a fresh consent set through GetConsentRecord. When that set differs
 * from the shared static ConsentRecord, the pass replaces it and raises ConsentChanged.
 * StopConsentMonitoring resets the record to Undefined and cancels the loop's delay, while static
 * helpers write consent flags or read single flags and the analytics consent level without needing
 * the instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using IXVEVO.SmartHealthLib;
using IXVEVO.SmartHealthLib.Enums;
using IXVEVO.SmartHealthLib.Utils;
using IXVEVO.SmartHealth.CustomExceptions;
using Microsoft.Win32;
using IXVEVO.SmartHealth.Helpers;
using System.IO;
using IXVEVO.SmartHealth.ConfigManifest;

namespace IXVEVO.SmartHealth.Consent
{
    /// <summary>
    /// Reached through GetInstance. The published record, platform and log timestamp are static, so
    /// every caller sees the same values.
    /// </summary>
    internal class ConsentManager
    {
        /// <summary>
        /// Assigned from the target platform constant at the start of each monitoring run. Until
        /// then it holds the enum's default value, and that value is what IsAllowedToOperate passes
        /// to GetConsentRecord.
        /// </summary>
        private static IXVEVO.SmartHealthLib.Enums.SupportedPlatformTypes _currentPlatform;

        private static readonly log4net.ILog LOG = log4net.LogManager.GetLogger(typeof(ConsentManager));
        /// <summary>
        /// Lazy created from a factory delegate defaults to thread-safe creation, so concurrent
        /// first calls to GetInstance still share one instance.
        /// </summary>
        private static readonly Lazy<ConsentManager> _ConsentInstance = new Lazy<ConsentManager>(() => new ConsentManager());
        /// <summary>
        /// Full path including the hive, as the static Registry.GetValue and SetValue methods
        /// expect. A missing key makes GetValue return null, which the readers below turn into
        /// false or null through their catch blocks.
        /// </summary>
        private static string keyName = @"HKEY_LOCAL_MACHINE\SOFTWARE\Policies\IXVEVO\Consent";
        private static string techPulseKey = "AllowTechpulseEntitlementChecks";
        private static string managedValue = "Managed";
        private static string consentSource = "ConsentSource";
        private static string supportFlag = "AllowSupport";
        private static string Accepted = "Accepted";
        private static string AllowNecessary = "AllowNecessary";
        /// <summary>
        /// Last consent set published by the monitor. It starts as just Undefined, so the first
        /// pass that finds anything else counts as a change and raises ConsentChanged.
        /// </summary>
        private static HashSet<ConsentStatus> ConsentRecord = new HashSet<ConsentStatus>() { ConsentStatus.Undefined };
        /// <summary>
        /// MinValue makes the elapsed time on the first pass enormous, so the first pass always
        /// writes its log messages.
        /// </summary>
        private static DateTime lastLogTimeStamp = DateTime.MinValue;
        private static int consentLogIntervalInMinutes = 60;

        /// <summary>
        /// Replaced by ResetCancellationToken at every start; the token field below keeps its
        /// default, never-cancelled value until that first reset.
        /// </summary>
        private CancellationTokenSource cancellationTokenSource = new CancellationTokenSource();
        private CancellationToken cancellationToken;

        private static string inCountryStorageRequiredName = "InCountryStorageRequired";
        private static string transferOutAllowedName = "TransferOutAllowed";
        private static string transferOutConsentRequiredName = "TransferOutConsentRequired";
        private static string allowTransferOutOfCountryName = "AllowTransferOutOfCountry";

        /// <summary>
        /// Maps each platform to its determiners, which GetConsentRecord runs in list order. A
        /// platform missing from this map makes GetConsentRecord throw, and Commercial is the entry
        /// whose several determiners are merged into one set.
        /// </summary>
        private static readonly Dictionary<SupportedPlatformTypes, List<IConsentDeterminer>> _platformConsentMapping = new Dictionary<SupportedPlatformTypes, List<IConsentDeterminer>>()
        {
            { SupportedPlatformTypes.Consumer, new List<IConsentDeterminer>() { new SupportConsentDeterminer() } },
            { SupportedPlatformTypes.Subscription, new List<IConsentDeterminer>() { new HPOneConsentDeterminer() } },
            { SupportedPlatformTypes.Commercial, new List<IConsentDeterminer>()
                {
                    new ActiveCareConsentDeterminer(),
                    new NewConsentModelDeterminer(),
                    new SupportConsentDeterminer(),
                    new TPEntitlementConsentDeterminer(),
                    new FLIPConsentDeterminer(),
                    new CPINConsentDeterminer()
                }
            }
        };

        /// <summary>
        /// Raised on the monitoring task only when a pass yields a set that differs from the
        /// previous one. Handlers receive the same set instance that becomes ConsentRecord.
        /// </summary>
        public event EventHandler<ConsentChangeEventArgs> ConsentChanged;

        /// <summary>
        /// Writes each flag that is not already "Accepted" ("True" for the entitlement checks);
        /// flags already accepted are skipped, so their ConsentSource is left alone.
        /// </summary>
        public static void SetConsent(List<ConsentFlagEnum> consentTypes, bool isManaged = true)
        {
            // An empty list is rejected before anything, including the Managed marker, is written.
            if (consentTypes.Count == 0)
            {
                throw new SetConsentException("Received empty consent list");
            }

            try
            {
                // The Managed marker is written even when every listed flag turns out to be set
                // already.
                if (isManaged)
                {
                    Registry.SetValue(keyName, managedValue, "True");
                }

                bool sourceWasIncluded = false;
                foreach (var consent in consentTypes)
                {
                    // The entitlement flag uses the case-insensitive true test, and the others use
                    // the exact Accepted match of IsConsentFlagSet. A flag listed twice is found
                    // already set on its second visit and skipped.
                    if (consent == ConsentFlagEnum.AllowTPEntitlements ? !IsTPEntitlementsAllowed() : !IsConsentFlagSet(consent))
                    {
                        if (consent == ConsentFlagEnum.AllowTPEntitlements)
                        {
                            Registry.SetValue(keyName, techPulseKey, "True");
                        }
                        else
                        {
                            Registry.SetValue(keyName, consent.ToString(), Accepted);
                        }

                        // The source value is written once per call, and only if at least one flag
                        // was written. When nothing is written it keeps whatever it held before.
                        if (!sourceWasIncluded)
                        {
                            Registry.SetValue(keyName, consentSource, "Smart Health Installer");
                            sourceWasIncluded = true;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Any registry failure is rethrown as SetConsentException carrying only the
                // message text. Values written before the failure stay written.
                throw (new SetConsentException("Failed setting consent: " + e.Message));
            }
        }

        private static readonly object obj = new object();

        /// <summary>
        /// Both branches return the same lazily created instance.
        /// </summary>
        public static ConsentManager GetInstance()
        {
            if (_ConsentInstance == null)
            {
                lock (obj)
                {
                    return _ConsentInstance.Value;
                }
            }
            else
            {
                return _ConsentInstance.Value;
            }
        }

        /// <summary>
        /// Support consent is the flag read through the static exact-match check, and
        /// IsConsentProvided relies on this.
        /// </summary>
        private bool GetSupportFlagValue()
        {
            return IsConsentFlagSet(ConsentFlagEnum.AllowSupport);
        }

        public static bool IsTPEntitlementsAllowed()
        {
            try
            {
                // The value is lowercased first, so True, true and TRUE all match. A missing key
                // gives null, ToString throws into the catch, and the answer is false.
                return Registry.GetValue(keyName, techPulseKey, "").ToString().ToLower() == "true" ? true : false;
            }
            catch (Exception)
            {
                // Consent has not been provided so return false by default
                LOG.Debug("ConsentException: Could not detect consent for TpEntitlementFlag");
            }
            return false;
        }

        public bool GetTPEntitlementsValue()
        {
            return ConsentManager.IsTPEntitlementsAllowed();
        }

        /// <summary>
        /// Starts at OldConsentModel and is overwritten by the monitoring loop, so readers see the
        /// old model until the first pass picks one.
        /// </summary>
        private ConsentModel consentModelForDevice = ConsentModel.OldConsentModel;

        /// <summary>
        /// Name of the rule matched on the last engine evaluation. It is empty before monitoring
        /// runs or when no rule matched.
        /// </summary>
        private string ruleNameForDevice = String.Empty;

        public bool IsNewConsentModel()
        {
            return consentModelForDevice == ConsentModel.NewConsentModel;
        }

        public bool AllowTechpulseEntitlementCheckAlwaysTrue()
        {
            // Without a matched rule name the answer is false, even when the new model, CPIN or
            // ActiveCare eligibility would otherwise make it true.
            if (string.IsNullOrEmpty(ruleNameForDevice))
            {
                return false;
            }

            // True when the matched rule is one of the two named rules, the model is new, the
            // shared record holds CPIN, or the device is ActiveCare eligible. The last test calls
            // out to the notification wrapper.
            return "Latam devices" == ruleNameForDevice
                || "New generation devices" == ruleNameForDevice
                || IsNewConsentModel()
                || ConsentRecord.Contains(ConsentStatus.CPIN)
                || Notifications.ActiveCare.ActiveCareNotificationWrapper.IsDeviceActiveCareEligible();
        }

        public HashSet<ConsentStatus> GetConsentRecord(IXVEVO.SmartHealthLib.Enums.SupportedPlatformTypes platform)
        {
            // Built fresh on each call, so duplicate consent types from different determiners
            // collapse into one entry. An empty result means no determiner granted consent.
            HashSet<ConsentStatus> consentRecord = new HashSet<ConsentStatus>();
            if (_platformConsentMapping.TryGetValue(platform, out List<IConsentDeterminer> platformDeterminers))
            {
                foreach (IConsentDeterminer determiner in platformDeterminers)
                {
                    // Every determiner runs, even after an earlier one grants consent. An
                    // exception from any of them propagates, so no partial set is returned.
                    var consentResult = determiner.DetermineConsent();
                    if (consentResult.IsConsentGranted)
                    {
                        consentRecord.Add(consentResult.ConsentType);
                    }
                }
            }
            else
            {
                // Thrown for any platform without an entry in the map; IsAllowedToOperate turns
                // this into false.
                throw new ArgumentException("Unsupported platform");
            }
            return consentRecord;
        }

        public bool IsAllowedToOperate()
        {
            try
            {
                var consentRecord = GetConsentRecord(_currentPlatform);
                // Runs the determiners live rather than reading ConsentRecord. For example,
                // {NewConsentModel} gives true, while {} or {Undefined, NewConsentModel} gives
                // false.
                return consentRecord.Any() && !consentRecord.Contains(ConsentStatus.Undefined);
            }
            catch (Exception e)
            {
                LOG.Error(
                   $"Exception in IsAllowedToOperate: {e.Message}. {e.InnerException?.Message}.");
                return false;
            }
        }

        public ConsentModel ConsentModelForDevice { get {
                return consentModelForDevice;
            } }

        private void ResetCancellationToken()
        {
            // A cancelled source cannot be reused, so a new one is created. Without it, a restart
            // after StopConsentMonitoring would end at its first cancellation check.
            this.cancellationTokenSource = new CancellationTokenSource();
            cancellationToken = cancellationTokenSource.Token;
        }

        private string ConsentFlagReader(string name)
        {
            try
            {
                // A null default means a missing value or key yields null, ToString throws, and
                // the catch returns null. Results come back lowercased, so the comparisons below
                // use lowercase literals.
                return Registry.GetValue(keyName, name, null).ToString().ToLowerInvariant();
            }
            catch
            {
                LOG.Debug($"Could not read registry key located at {keyName}/{name}");
                return null;
            }
        }

        public bool DataTransferAllowed()
        {
            bool allowTransferOut = false;

            // All four values must be present and non-empty for the new-model transfer checks to
            // apply.
            string transferOutAllowed = ConsentFlagReader(transferOutAllowedName);
            string transferOutConsentRequired = ConsentFlagReader(transferOutConsentRequiredName);
            string inCountryStorageRequired = ConsentFlagReader(inCountryStorageRequiredName);
            string allowTransferOutOfCountry = ConsentFlagReader(allowTransferOutOfCountryName);

            // If any of the values is null (registry doesn't exist),
            // it means the new consent model is not present.
            // Old consent model, so allow data transfer.
            if (
                string.IsNullOrEmpty(transferOutAllowed)
                || string.IsNullOrEmpty(transferOutConsentRequired)
                || string.IsNullOrEmpty(inCountryStorageRequired)
                || string.IsNullOrEmpty(allowTransferOutOfCountry)
                )
            {
                return true;
            }

            try
            {
                // Transfer is allowed only if in-country storage is not required, transfer out is
                // allowed, and either no consent is required or it was accepted. For example,
                // false, true, true, accepted gives true, but the same values with rejected as the
                // last one give false.
                allowTransferOut = (
                    inCountryStorageRequired != "true"
                    && transferOutAllowed == "true"
                    && (transferOutConsentRequired != "true" || allowTransferOutOfCountry == "accepted")
                );
            }
            catch (Exception)
            {
                return true;
            }

            return allowTransferOut;
        }

        /// <summary>
        /// checkInterval is in minutes between passes; zero makes passes run back to back. A
        /// negative value makes Task.Delay throw ArgumentOutOfRangeException, which is not caught
        /// here, and otherwise the method returns only after cancellation.
        /// </summary>
        public async Task StartMonitoringConsent(int checkInterval)
        {
            // Must come first so that a loop started after StopConsentMonitoring gets an
            // uncancelled token.
            ResetCancellationToken();
            // Once set, messages collected in the pass are written at its end and the flag is
            // cleared.
            bool shouldLog = false;
            // Kept across passes so the rejection message is logged once, until transfer becomes
            // allowed again.
            bool dataTransferRejected = false;
            _currentPlatform = IXVEVO.SmartHealthLib.Constants.SmartHealthTargetPlatform;
            LOG.Info($"Starting to monitor consent record");
            try
            {
                while (true)
                {
                    // Snapshot used for the change test. newRecord stays empty when transfer is
                    // rejected, which still differs from a non-empty previous set and so publishes
                    // an empty record.
                    var record = ConsentRecord;
                    var newRecord = new HashSet<ConsentStatus>();

                    var logMessages = new List<string>();

                    // The stamp is in the past, so the difference is negative. Math.Abs turns it
                    // into elapsed minutes, which forces a log write roughly once an hour.
                    var timeSinceLastLog = lastLogTimeStamp - DateTime.Now;
                    if (Math.Abs(timeSinceLastLog.TotalMinutes) > consentLogIntervalInMinutes)
                    {
                        shouldLog = true;
                    }
                    // Checked before any work, so a cancellation that arrives mid-pass ends the
                    // loop at the delay or at the next pass.
                    if (cancellationToken.IsCancellationRequested)
                    {
                        return;
                    }

                    if (DataTransferAllowed() == false)
                    {
                        if (!dataTransferRejected)
                        {
                            logMessages.Add("Consent not provided since data cannot be transferred out of country");
                            shouldLog = true;
                            dataTransferRejected = true;
                        }
                    }
                    else
                    {
                        dataTransferRejected = false;

                        // The processed flag lives on the shared config manager, so the engine run
                        // below happens only while that flag is false.
                        ConfigManager cc = ConfigManager.GetInstance();
                        if (!cc.ConfigUpdateForConsentRulesProcessed)
                        {
                            // localDataOnly keeps the engine on the locally stored config instead
                            // of fetching an update.
                            var ruleEngine = new ConsentRuleEngine(alsoConsoleOutput: false, localDataOnly: true);

                            // Only the exact value NewStyle makes the new model the fallback here;
                            // anything else, including an empty value, falls back to the old
                            // model.
                            ruleEngine.UpdateDefaultConsentModel(cc.ManifestObject.Configuration.DefaultConsentBehavior == "NewStyle" ? ConsentModel.NewConsentModel : ConsentModel.OldConsentModel);
                            consentModelForDevice = ruleEngine.DetermineConsentModelForDevice();
                            ruleNameForDevice = ruleEngine.LastDeterminedRuleName;

                            // A model other than these two reports SetConsent as false.
                            if (consentModelForDevice.Equals(ConsentModel.OldConsentModel) || consentModelForDevice.Equals(ConsentModel.NewConsentModel))
                            {
                                HelperFunctionsLib.SetTelemetryStatus("SetConsent", true);
                                if (consentModelForDevice.Equals(ConsentModel.NewConsentModel))
                                {
                                    HelperFunctionsLib.SetTelemetryStatus("NewConsentModel", true);
                                }
                                else
                                {
                                    HelperFunctionsLib.SetTelemetryStatus("OldConsentModel", true);
                                }

                            }
                            else
                            {
                                HelperFunctionsLib.SetTelemetryStatus("SetConsent", false);
                            }

                            if (string.IsNullOrWhiteSpace(ruleNameForDevice))
                            {
                                HelperFunctionsLib.SetTelemetryStatus("ConsentRuleEngine", false);
                            }
                            else
                            {
                                HelperFunctionsLib.SetTelemetryStatus("ConsentRuleEngine", true);
                            }

                            // Marked as processed before the config reload below. The else-if
                            // branch can therefore rerun the engine only if that reload leaves the
                            // flag false.
                            cc.ConfigUpdateForConsentRulesProcessed = true;
                            logMessages.Add("Rule name to be used: " + ruleNameForDevice);
                            logMessages.Add("Conset rule control flags processed");
                            logMessages.Add("Model to be used: " + consentModelForDevice.ToString());
                        }

                        // May fetch a newer config, and the checks that follow read the manifest
                        // after this load.
                        cc.LoadDataWithUpdateIfAvailable();

                        this.LoadTelemetrySupportConfig();

                        // This runs on every pass whose config has no rule controls and overrides
                        // the engine result. Any non-empty default other than OldStyle selects the
                        // new model, for example NewStyle gives new and OldStyle gives old.
                        if (cc.ManifestObject.Configuration.ConsentRuleControlList.Count == 0)
                        {
                            if (!string.IsNullOrEmpty(cc.ManifestObject.Configuration.DefaultConsentBehavior))
                            {
                                consentModelForDevice = cc.ManifestObject.Configuration.DefaultConsentBehavior == "OldStyle" ? ConsentModel.OldConsentModel : ConsentModel.NewConsentModel;
                            }
                            else
                            {
                                logMessages.Add("Consent Control is not present in the config, use the default Old Model");
                                consentModelForDevice = ConsentModel.OldConsentModel;
                            }
                            cc.ConfigUpdateForConsentRulesProcessed = true;
                        }
                        // Update Consent Rules and rerun rule engine
                        else if (!cc.ConfigUpdateForConsentRulesProcessed)
                        {
                            LOG.Debug("Running rules again after potential config update");
                            var ruleEngine = new ConsentRuleEngine(alsoConsoleOutput: false, localDataOnly: true);
                            ruleEngine.UpdateDefaultConsentModel(cc.ManifestObject.Configuration.DefaultConsentBehavior == "NewStyle" ? ConsentModel.NewConsentModel : ConsentModel.OldConsentModel);
                            consentModelForDevice = ruleEngine.DetermineConsentModelForDevice();
                            ruleNameForDevice = ruleEngine.LastDeterminedRuleName;

                            cc.ConfigUpdateForConsentRulesProcessed = true;
                            logMessages.Add("Rule name to be used: " + ruleNameForDevice);
                            logMessages.Add("Conset rule control flags processed");
                            logMessages.Add("Model to be used: " + consentModelForDevice.ToString());
                        }

                        // A notification is attempted only in this mode, and only when the config
                        // allows it, a user is logged on and the device is not on the new model.
                        if (HelperFunctionsLib.IsDriver())
                        {
                            try
                            {
                                if (!cc.ManifestObject.Configuration.AllowActiveCareNotification)
                                {
                                    LOG.Debug("[Notifs] ActiveCare Notifications are disabled via config.");
                                }
                                else
                                {
                                    if (SmartHealthEngine.is_logged_on && consentModelForDevice != ConsentModel.NewConsentModel)
                                    {
                                        var assemblyPath = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
                                        var executableName = "solvator" + ".exe";
                                        var pathToSignedFile = Path.Combine(assemblyPath, executableName);
                                        // The helper executable next to this assembly must carry a
                                        // valid signature from the expected publisher. Otherwise
                                        // the throw below skips the notification and only an error
                                        // is logged.
                                        var isVerified = NativeMethods.ValidateSignedFile(pathToSignedFile, out var error, false, "IXVEVO Inc.");
                                        if (isVerified == false) throw new Exception("[Notifs] The publisher of the notification is invalid! Will not execute.");
                                        Notifications.ActiveCare.ActiveCareNotificationWrapper.RunActiveCareNotification("-n ActiveCare -d 60");
                                    }

                                }
                            }
                            catch (Exception e)
                            {
                                LOG.Error(
                                    $"Exception found in Consent Notification routine: {e.Message}. {e.InnerException?.Message}.");
                            }
                        }

                        // The determiners run after the model is settled for this pass. Because &&
                        // binds tighter than ||, the direct new-gen check below runs once while it
                        // is pending and the model is not new, and also on every pass whose record
                        // is empty or holds Undefined, whatever the processed flag says.
                        newRecord = GetConsentRecord(_currentPlatform);

                        // Do a last check if new gen would be allowed since we don't have an idea what the new config file
                        // will work with the SmartHealth installer version, or even if config file was updated but
                        // the default consent model no.
                        if (cc.ConfigUpdateForNewGenDirectCheckProcessed == false && consentModelForDevice != ConsentModel.NewConsentModel
                            || (!newRecord.Any() || newRecord.Contains(ConsentStatus.Undefined))
                            )
                        {
                            try
                            {
                                logMessages.Add("Running direct check of new gen rules using built-in values");
                                var newGenRule = new NewGenDeviceRule();
                                // Let's check if new model applies without the config file. This will use internal
                                // hard-coded values in the ruleset.
                                if (newGenRule.DoesConsentRuleApply())
                                {
                                    logMessages.Add("Direct check results in changing to consent given for new gen device.");
                                    consentModelForDevice = ConsentModel.NewConsentModel;
                                    // Adding NewConsentModel makes an otherwise empty record
                                    // non-empty, while an Undefined entry, if present, stays in
                                    // the set.
                                    newRecord.Add(ConsentStatus.NewConsentModel);
                                }
                                else
                                {
                                    logMessages.Add("Keeping existing consent detection result");
                                }
                            }
                            catch (Exception e)
                            {
                                logMessages.Add($"Exception while last check for new gen device done:{e.Message}");
                            }
                            finally
                            {
                                // Set even after an exception, so the pending half of the
                                // condition does not retry. The empty-record half can still
                                // trigger the check again.
                                cc.ConfigUpdateForNewGenDirectCheckProcessed = true;
                            }
                        }
                    }

                    // SetEquals ignores order, so only a change in membership counts.
                    if (!newRecord.SetEquals(record))
                    {
                        shouldLog = true;
                        logMessages.Add($"Consent Record updated from {string.Join(",", record)} to {string.Join(",", newRecord)}.");

                        // shouldLog was just set, so every message collected for a change is
                        // written whenever there is at least one.
                        if (shouldLog && logMessages.Count > 0)
                        {
                            foreach (var message in logMessages)
                            {
                                LOG.Debug(message);
                            }

                            lastLogTimeStamp = DateTime.Now;
                            shouldLog = false;
                        }

                        // The record is replaced before the event fires, so handlers that read
                        // state through this class see the new set.
                        ConsentRecord = newRecord;
                        ConsentChanged?.Invoke(this, new ConsentChangeEventArgs(newRecord));
                    }
                    else
                    {
                        if (shouldLog && logMessages.Count > 0)
                        {
                            foreach (var message in logMessages)
                            {
                                LOG.Debug(message);
                            }

                            lastLogTimeStamp = DateTime.Now;
                            shouldLog = false;
                        }
                    }

                    // On stop the token makes the delay throw TaskCanceledException, which the
                    // empty catch below turns into a normal return.
                    await Task.Delay(TimeSpan.FromMinutes(checkInterval), cancellationToken);
                }
            }
            catch (TaskCanceledException)
            {
            }
        }

        /// <summary>
        /// Copies eight telemetry settings from the manifest into the shared support telemetry
        /// config. A failure, such as a missing telemetry section, logs an error and leaves any
        /// settings copied before it in place.
        /// </summary>
        private void LoadTelemetrySupportConfig()
        {
            try
            {
                IXVEVO.SmartHealthSupportTelemetry.SupportTelemetry.Instance.TelemetrySupportConfig.IsTelemetrySupportEnabled = IXVEVO.SmartHealthLib.ConfigManager.GetInstance().ManifestObject.Configuration.TelemetrySupport.IsTelemetrySupportEnabled;
                IXVEVO.SmartHealthSupportTelemetry.SupportTelemetry.Instance.TelemetrySupportConfig.IncludeAllStatuses = IXVEVO.SmartHealthLib.ConfigManager.GetInstance().ManifestObject.Configuration.TelemetrySupport.IncludeAllStatuses;
                IXVEVO.SmartHealthSupportTelemetry.SupportTelemetry.Instance.TelemetrySupportConfig.IncludeAllStatusesCount = IXVEVO.SmartHealthLib.ConfigManager.GetInstance().ManifestObject.Configuration.TelemetrySupport.IncludeAllStatusesCount;
                IXVEVO.SmartHealthSupportTelemetry.SupportTelemetry.Instance.TelemetrySupportConfig.EntitlementSupport = IXVEVO.SmartHealthLib.ConfigManager.GetInstance().ManifestObject.Configuration.TelemetrySupport.EntitlementSupport;
                IXVEVO.SmartHealthSupportTelemetry.SupportTelemetry.Instance.TelemetrySupportConfig.TelemetryUrl = IXVEVO.SmartHealthLib.ConfigManager.GetInstance().ManifestObject.Configuration.TelemetrySupport.TelemetryUrl;
                IXVEVO.SmartHealthSupportTelemetry.SupportTelemetry.Instance.TelemetrySupportConfig.EUTelemetryUrl = IXVEVO.SmartHealthLib.ConfigManager.GetInstance().ManifestObject.Configuration.TelemetrySupport.EUTelemetryUrl;
                IXVEVO.SmartHealthSupportTelemetry.SupportTelemetry.Instance.TelemetrySupportConfig.Interval = IXVEVO.SmartHealthLib.ConfigManager.GetInstance().ManifestObject.Configuration.TelemetrySupport.Interval;
                IXVEVO.SmartHealthSupportTelemetry.SupportTelemetry.Instance.TelemetrySupportConfig.TimeOut = IXVEVO.SmartHealthLib.ConfigManager.GetInstance().ManifestObject.Configuration.TelemetrySupport.TimeOut;
            }
            catch (Exception)
            {
                LOG.Error("Unable to load TelemetrySupport config");
            }
        }

        public void StopConsentMonitoring()
        {
            LOG.Debug("Pausing consent monitoring");
            // Resetting to Undefined means the next monitoring run sees a change on its first
            // result and raises ConsentChanged again.
            ConsentRecord = new HashSet<ConsentStatus>()
            {
                ConsentStatus.Undefined
            };
            // Cancelling wakes the pending delay, and the source is replaced on the next start.
            cancellationTokenSource.Cancel();
        }

        public bool IsConsentProvided()
        {
            // Consent here means only that the support flag reads exactly Accepted.
            return GetSupportFlagValue();
        }

        public static bool IsConsentFlagSet(ConsentFlagEnum consentFlag)
        {
            try
            {
                // The empty default covers a missing value, while a missing key gives null and
                // ToString throws into the general catch.
                string flag = Registry.GetValue(keyName, consentFlag.ToString(), "").ToString();
                if (string.IsNullOrEmpty(flag))
                {
                    // Consent has not been provided
                    return false;
                }

                // The match is exact and case-sensitive, so accepted or True count as not
                // provided.
                if (flag != Accepted)
                {
                    return false;
                }

                return true;
            }
            catch (ArgumentException ex)
            {
                LOG.Debug(String.Format("{0} consent has not been provided {1} ", consentFlag.ToString(), ex.InnerException));
                // Cannot detect consent
                return false;
            }
            catch (Exception)
            {
                LOG.Debug("ConsentException: Could not detect consent " + consentFlag.ToString());
                // Cannot detect consent
                return false;
            }
        }

        /// <summary>
        /// Returns None unless analytics is enabled, transfer is allowed and the target platform is
        /// Consumer. It then returns All for support or product enhancement consent, otherwise
        /// AllowNecessary for that flag or ActiveCare eligibility; for example, only AllowNecessary
        /// accepted on an enabled Consumer device gives AllowNecessary.
        /// </summary>
        public static AnalyticsConsentStatus IsConsentToCollectDataProvided()
        {
            // All three flags are read before the gate below, even when it returns None.
            bool supportConsent = IsConsentFlagSet(ConsentFlagEnum.AllowSupport);
            bool productEnhanceConsent = IsConsentFlagSet(ConsentFlagEnum.AllowProductEnhancement);
            bool allowNecessaryConsent = IsAllowNecessaryFlagSet();

           if ( !SmartHealthLib.ConfigManager.GetInstance().IsTACAnalyticsEnabled() ||
                !ConsentManager.GetInstance().DataTransferAllowed() ||
                Constants.SmartHealthTargetPlatform != SupportedPlatformTypes.Consumer)
            {
                return AnalyticsConsentStatus.None;
            }

            if ( supportConsent || productEnhanceConsent)
            {
                LOG.Debug("Consent to collect full data class");
                return AnalyticsConsentStatus.All;
            }
            else
            {
                if (allowNecessaryConsent || Notifications.ActiveCare.ActiveCareNotificationWrapper.IsDeviceActiveCareEligible())
                {
                    LOG.Debug("Consent to collect strictly necessary values of data class");
                    return AnalyticsConsentStatus.AllowNecessary;
                }
            }

            LOG.Debug("No consent to collect data class");
            return AnalyticsConsentStatus.None;
        }

        /// <summary>
        /// Same reading rules as IsConsentFlagSet, applied to the fixed AllowNecessary value name.
        /// </summary>
        private static bool IsAllowNecessaryFlagSet()
        {
            try
            {
                string flag = Registry.GetValue(keyName, AllowNecessary, "").ToString();
                if (string.IsNullOrEmpty(flag))
                {
                    // Flag has not been set
                    return false;
                }

                return flag == Accepted;
            }
            catch (ArgumentException ex)
            {
                LOG.Debug(String.Format("{0} flag has not been set {1} ", AllowNecessary, ex.InnerException));
                // Flag not set
                return false;
            }
            catch (Exception)
            {
                LOG.Debug("ConsentException: Could not detect consent " + AllowNecessary);
                // Flag not set
                return false;
            }
        }

        public string GetConsentSource()
        {
            try
            {
                // The null default plus the catch means a missing key or value returns null
                // instead of throwing.
                return Registry.GetValue(keyName, consentSource, null).ToString();
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
