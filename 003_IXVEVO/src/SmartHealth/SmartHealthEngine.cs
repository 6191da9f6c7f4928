/*
 * Runs the background engine of a health-monitoring service. It waits for Windows imaging or OOBE
 * to finish and for an optional start delay. In driver mode it then watches consent directly; in
 * standalone mode it polls for the companion TPCore service and watches consent only while that
 * service is absent or stopped. A consent change stops current work and, for accepted consent,
 * restarts it: SetInitialState, a fresh cancellation token, then an endless discovery-service
 * query loop with exponential backoff. Each response whose signing chain verifies against an
 * embedded root key is parsed, sent to the installer as a JWT, used for one-shot installs and
 * handed to WatcherEngine. Static fields carry monitoring flags, tray visibility and tenant data
 * between these paths, and WatcherEngine's token-expiry and enrollment events feed back into a
 * restart and the Health Checker popup decision.
 */
using IXVEVO.SmartHealth.Consent;
using IXVEVO.SmartHealth.ConfigManifest;
using IXVEVO.SmartHealth.DeviceULR;
using IXVEVO.SmartHealth.Enrollment;
using IXVEVO.SmartHealthLib;
using IXVEVO.SmartHealthLib.InsightsAgentTray;
using IXVEVO.SmartHealthLib.SetupState;
using IXVEVO.Watcher;
using log4net;
using Microsoft.Win32.TaskScheduler;
using Microsoft.Win32;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Security;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Task = System.Threading.Tasks.Task;
using System.Diagnostics.Eventing.Reader;
using IXVEVO.Notifications.ActiveCare;
using IXVEVO.Notifications.TroubleshooterPopup;
using IXVEVO.SmartHealthLib.Utils;
using static IXVEVO.SmartHealthLib.SetupState.WindowsSetupStateCheck;
using static IXVEVO.SmartHealthLib.DeviceInformation;
using static IXVEVO.SmartHealthLib.Utils.HelperFunctionsLib;
using ServiceMapItem = IXVEVO.SmartHealth.DeviceULR.ServiceMapItem;

namespace IXVEVO.SmartHealth
{
    internal class SmartHealthEngine
    {
        private static readonly log4net.ILog LOG = log4net.LogManager.GetLogger(typeof(SmartHealthEngine));


        /// <summary>
        /// Static so the popup logic can read it without an engine instance. When it is false at an
        /// enrollment check, the popup is deferred by setting RefirePopupOnLogon instead of being
        /// shown.
        /// </summary>
        public static bool is_logged_on = false;
        /// <summary>
        /// Set only by OnClientEnrollmentCheck, when a popup would have been shown but no user was
        /// logged on. Nothing in this class clears it.
        /// </summary>
        public static bool RefirePopupOnLogon = false;
        /// <summary>
        /// True only between StartOperations and StopOperations. Start refuses to run while it is
        /// true. StopOperations does nothing while it is false, so a stop before the first start
        /// cancels no token.
        /// </summary>
        private bool _isEngineRunning = false;
        /// <summary>
        /// Retry counter read by GetExponentialDelayForCounter. It is reset to 0 after a successful
        /// query cycle and by SetInitialState.
        /// </summary>
        private double _currentRetry = 0;

        /// <summary>
        /// Number of backoff steps before the retry delay jumps to 24 * 60 = 1440 minutes.
        /// </summary>
        private readonly int _retryCount = 4;
        /// <summary>
        /// Separate retry counter for GetEDelayForCpin, with the same ceiling as _currentRetry;
        /// nothing in this class resets it.
        /// </summary>
        private double _CpincurrentRetry = 0;
        /// <summary>
        /// These static flags let consent and analytics monitoring start at most once across calls.
        /// Each start path checks its flag before starting and each stop path clears it.
        /// </summary>
        private static bool IsMonitoringConsent = false;
        private static bool IsMonitoringAnalyticsConsent= false;
        private readonly bool ConsentStatus = false;
        /// <summary>
        /// Cleared when the user has rejected the popup. RefirePopup checks it, and nothing here
        /// sets it back to true.
        /// </summary>
        private static bool IsTroubleshooterPopupEnabled = true;
        private static bool IsMonitoringEnrollConfig = false;
        /// <summary>
        /// Replaced by ResetCancellationToken on every StartOperations. A cancel by StopOperations
        /// therefore reaches only work started with the token that was current at that moment.
        /// </summary>
        private CancellationTokenSource cancellationTokenSource = new CancellationTokenSource();
        private CancellationToken cancellationToken;
        /// <summary>
        /// Reports the Windows setup phase. Start and ImagingOOBEWatcherWorker call
        /// UpdateCurrentWindowsSetupState before reading SetupState, because SetupState holds only
        /// the last reading.
        /// </summary>
        private WindowsSetupStateCheck stateCheck;
        /// <summary>
        /// Passed to ConsentManager.StartMonitoringConsent as its check interval in minutes.
        /// </summary>
        private readonly int ConsentCheckIntervalInMin = 5;
        /// <summary>
        /// Minutes between setup-state polls while imaging or OOBE is in progress.
        /// </summary>
        private readonly int OOBECheckIntervalInMin = 2;
        /// <summary>
        /// Compared against the JWT service names in SendNewEntitlements. Together with
        /// CPIN_AUTHORITY it decides whether the token send may be held back.
        /// </summary>
        private const string FLIP_ENTITLEMENT = "ProtectTrace";
        private const string CPIN_AUTHORITY = "hptpm/otp";
        /// <summary>
        /// Minutes WatcherDelayedStart waits unless the policy flag or the startup-mode flag skips
        /// the wait.
        /// </summary>
        private const int DelayedStartIntervalInMin = 2;
        /// <summary>
        /// Quiet period after setup completes: 60 + 5 = 65, passed to TimeSpan.FromMinutes unless
        /// IgnoreDelayStart reports true.
        /// </summary>
        private readonly int DelayAfterImageComplete = 60 + 5;
        /// <summary>
        /// 1000 * 60 * 5 = 300000 ms between TPCore status polls in AsyncMonitorForTPCore.
        /// </summary>
        private const int MonitorTPCoreIntervalInMS = 1000 * 60 * 5;//monitor every 5 mins
        /// <summary>
        /// Milliseconds IsTpCoreMissing waits before each recheck: 200000 ms is 3 minutes 20
        /// seconds. When ReduceDriverCheckDelay is set, 30000 ms is used instead.
        /// </summary>
        private const int MonitorTPCoreSHTakeover = 200000; // Wait before checking TPCore initial status as SeviceScan
        private bool ReduceDriverCheckDelay = false;  // Only set if reg key in HPSH Policy Key is set
        private Task NotEnrollRetryTask;
        private Task DiscoveryFailRetryTask;


        #region Active Care
        /// <summary>
        /// Tray visibility decided in SendNewEntitlements. LoadNewEntitlements passes it to
        /// WatcherEngine, and SetHPTechPulseTrayIcon turns it into the HideTrayIcon value.
        /// </summary>
        private static bool MakeTrayIconVisible = true;
        /// <summary>
        /// AllowedDomainList, TenantId and ServicePlans are filled from a validated JWT only while
        /// the tray transition flag is set. Until then they keep these empty defaults, so
        /// CheckACEntitlement finds no entitlements and IsHoldingTenant looks up an empty tenant
        /// id.
        /// </summary>
        private static string AllowedDomainList = string.Empty;
        private static string TenantId = string.Empty;
        private static List<string> ServicePlans = new List<string>();
        #endregion Active Care

        /// <summary>
        /// Result of GetTPCoreServiceStatus. UNKNOWN is only the starting value, used before any
        /// poll has run.
        /// </summary>
        public enum TPCoreDetectionFlag
        {
            UNKNOWN = 0,
            TPCORE_INSTALLED_AND_RUNNING = 1,
            TPCORE_INSTALLED_BUT_STOPPED = 2,
            TPCORE_MISSING = 3
        }


        /// <summary>
        /// Reads the shorten-delay policy once. A later registry change takes effect only for a new
        /// engine instance.
        /// </summary>
        public SmartHealthEngine()
        {

            cancellationToken = cancellationTokenSource.Token;
            stateCheck = new RegApiSetupStateCheck();
            ReduceDriverCheckDelay = ShortenDriverCheckDelay();
        }



        /// <summary>
        /// Last payload handed to LoadNewEntitlements. SetInitialState clears it, so the first
        /// successful query after each start always reloads the apps.
        /// </summary>
        private static DeviceULRResponsePayload currentEntitlements = null;
        /// <summary>
        /// Chooses the embedded root-key resource by whether the discovery endpoint contains the
        /// test host text. The choice is recomputed on each read, but HPITPubKey uses it only once,
        /// when it fills its cache.
        /// </summary>
        internal static string EmbeddedPEMPATH
        {
            get
            {
                string result;
                if (ConfigManager.GetInstance().GetDiscoveryServiceEndpoint().Contains("test-endpoint.example"))
                {
                    result = "daltador.Resources.test_root_pubkey.pem";
                }
                else
                {
                    result = "daltador.Resources.real_root_pubkey.pem";
                }

                LOG.Info("Embedded pem file path is :" + result);
                return result;
            }
        }

        /// <summary>
        /// Lazily loads the embedded PEM root key and caches it in pubKey as an RSA XML string.
        /// ToXmlString(false) keeps only the public parts. VerifyNewEntitlements loads this string
        /// with FromXmlString to check the last key in the signing chain. After the first load the
        /// cached key stays fixed even if the endpoint changes.
        /// </summary>
        public static string HPITPubKey
        {
            get
            {
                if (string.IsNullOrEmpty(pubKey))
                {
                    // GetManifestResourceStream returns null for an unknown resource name, so the
                    // StreamReader constructor throws here and the cache stays empty.
                    using (StreamReader reader = new StreamReader(Assembly.GetExecutingAssembly().GetManifestResourceStream(EmbeddedPEMPATH)))
                    {
                        PemReader pemReader = new PemReader(reader);
                        // The PEM must hold a bare RSA public key; any other object type fails
                        // this cast with InvalidCastException.
                        RSAParameters rsaParameters = DotNetUtilities.ToRSAParameters((RsaKeyParameters)pemReader.ReadObject());
                        RSACryptoServiceProvider rsaProvider = new RSACryptoServiceProvider();
                        rsaProvider.ImportParameters(rsaParameters);
                        pubKey = rsaProvider.ToXmlString(false);
                    }
                }
                return pubKey;
            }
        }

        private static string pubKey = null;

        /// <summary>
        /// Entitlement names recorded by ProcessOneShotEntitlements in test mode, for inspection
        /// after the call.
        /// </summary>
        public static List<string> FoundOneShots = new List<string>();

        /// <summary>
        /// Calls RunNotificationUninstaller on both notification wrappers, the same two calls Start
        /// makes before it begins.
        /// </summary>
        public static void OnSessionLogon()
        {
            ActiveCareNotificationWrapper.RunNotificationUninstaller();
            TroubleshooterPopupNotificationWrapper.RunNotificationUninstaller();
        }

        /// <summary>
        /// Cancels the current token, so the discovery loop and any timers waiting on it end, and
        /// stops WatcherEngine persistence. The token is not replaced here and stays cancelled
        /// until the next StartOperations.
        /// </summary>
        public void StopOperations()
        {
            if (_isEngineRunning)
            {
                LOG.Debug("Stopping IXVEVO Services Scan Operations.");
                cancellationTokenSource.Cancel();
                WatcherEngine.QuitPersitingEntitledApps();
                _isEngineRunning = false;
            }
        }


        /// <summary>
        /// Because the method is async void, the caller cannot await it or observe its failures.
        /// While imaging or OOBE runs, operations are disabled and ImagingOOBEWatcherWorker waits;
        /// otherwise BeforeOperations runs at once. Both paths end in BeforeOperations.
        /// </summary>
        public async void Start()
        {
            if (!_isEngineRunning)
            {
                ActiveCareNotificationWrapper.RunNotificationUninstaller();
                TroubleshooterPopupNotificationWrapper.RunNotificationUninstaller();
            
                stateCheck.UpdateCurrentWindowsSetupState();
                if (stateCheck.SetupState != WindowsSetupState.CUSTOM_WINDOWS_OOBE_COMPLETE)
                {
                    LOG.Info("Imaging or OOBE still in progress, will wait for process to finish.");
                    OperationUtils.DisableOperations(OperationUtils.OperationStatus.IMAGING_OR_OOBE_IN_PROGRESS);
                    await ImagingOOBEWatcherWorker();
                }
                else
                {
                    await BeforeOperations();
                }
            }
            else
            {
                LOG.Error("Could not start since engine is already running");
            }
        }

        /// <summary>
        /// WatcherDelayedStart returns true whenever it completes, so the mode branch always runs
        /// unless the delay is cancelled and throws. Driver mode starts consent monitoring
        /// directly. Standalone mode awaits AsyncMonitorForTPCore, which loops without end.
        /// </summary>
        private async Task BeforeOperations()
        {
            if (await WatcherDelayedStart())
            {
                if (HelperFunctionsLib.IsDriver())
                {
                    // When SvcScans is running as a driver this following is only needed as 'consent monitoring'
                    // to kick start Service Scan, i.e.
                    // CPIN consent is undone -> rewrite CPIN -> update signal that CPIN is done -> mointoring 
                    // detects CPIN consent -> obtains OTP context and kick starts flow
                    StartConsentMonitoring();
                    // In driver mode, analytics consent monitoring starts only on the Commercial
                    // target platform, and the static flag keeps it from starting twice.
                    if (!IsMonitoringAnalyticsConsent)
                    {
                        // Driver - only telemetry required
                        if (Constants.SmartHealthTargetPlatform == IXVEVO.SmartHealthLib.Enums.SupportedPlatformTypes.Commercial)
                        {
                            ServicesScanDataClass.StartMonitoringAnalyticsConsent();
                            IsMonitoringAnalyticsConsent = true;
                        }
                    }
                }
                else
                {
                    // When SvcScans is in Standalone mode (Service Scan is running as service), only need to monitor if the SvcScans state.
                    // We can restart SvcScan from daemon executable if anything happens, telemetry, consent monitoring, DS queries etc.  
                    // can be be kickstarted from daemon executable therefore making all SvcScans modules dormant. This way we won't have 
                    // 2 instances of consent monitoring etc.
                    LOG.Debug("SmartHealth starting to monitor IXVEVO Services Scan service status");
                    await AsyncMonitorForTPCore();
                }
            }
        }



        /**
          Only called for driver instances - standalone is dormant at this state
          a. DS query
          b. responseless refresh
          **/
        private void StartOperations()
        {
            // Order matters. SetInitialState loads the local config that the query loop reads and
            // re-enables operations. The token is renewed before the loop starts, so the loop
            // captures the fresh token and not the one StopOperations cancelled. The running flag
            // is set only after AsyncDSQueryWithRetry returns at its first await.
            SetInitialState();
            ResetCancellationToken();
            ConfigManifest.ConfigUpdateCheckTiming.WriteCurrentClientVersion(true);
            AsyncDSQueryWithRetry();
            _isEngineRunning = true;
        }

        private void ResetCancellationToken()
        {
            // Called only from StartOperations. Work still holding the old token keeps seeing it
            // as cancelled.
            cancellationTokenSource = new CancellationTokenSource();
            cancellationToken = cancellationTokenSource.Token;
        }

        
        // Wait for OOBE completion, then run normal operation.
        private async Task ImagingOOBEWatcherWorker()
        {
            // Each pass waits OOBECheckIntervalInMin minutes and then re-reads the setup state. A
            // cancelled delay is swallowed so that the state is still rechecked.
            while (stateCheck.SetupState != WindowsSetupState.CUSTOM_WINDOWS_OOBE_COMPLETE)
            {
                try
                {
                    await Task.Delay(TimeSpan.FromMinutes(OOBECheckIntervalInMin), cancellationToken);
                }
                catch (OperationCanceledException)
                {

                }
                stateCheck.UpdateCurrentWindowsSetupState();
            }
            // Reached once the state reads complete. A pending cancellation ends the worker here,
            // before the quiet period and before BeforeOperations.
            if (cancellationToken.IsCancellationRequested)
            {
                LOG.Info("Shutdown requested, exiting worker.");
                return;
            }
            // something else happened, timer stopped somehow.
            if (stateCheck.SetupState != WindowsSetupState.CUSTOM_WINDOWS_OOBE_COMPLETE)
            {
                LOG.Warn("Warning, OOBE or imaging is not complete. Current state is:" + Enum.GetName(typeof(WindowsSetupState), stateCheck.SetupState));
            }
            else
            {
                LOG.Info("Image and OOBE state complete.");
            }

            // The same registry policy that skips the start delay also skips the 65-minute quiet
            // period. Otherwise operations are marked QUIET_PERIOD for the length of that wait.
            if (IgnoreDelayStart())
            {
                LOG.Debug("Skipping the delay after imaging/OOBE complete");
            }
            else
            {
                LOG.Info($"Moving forward with normal operation after pause of {DelayAfterImageComplete} minutes.");
                // wait a while as the images suggests.
                try
                {
                    OperationUtils.DisableOperations(OperationUtils.OperationStatus.QUIET_PERIOD);
                    await Task.Delay(TimeSpan.FromMinutes(DelayAfterImageComplete), cancellationToken);
                }
                catch (OperationCanceledException)
                {

                }
            }
            // Operations are re-enabled both when the quiet period finishes and when its delay is
            // cancelled.
            OperationUtils.EnableOperations();
            LOG.Info("Quiet period after OOBE done");
            await BeforeOperations();
        }



        /// <summary>
        /// Backoff for discovery retries, in minutes. Each call made while the counter is below
        /// _retryCount increments it and returns 2^(counter+1), so calls 1 to 4 give 4, 8, 16 and
        /// 32 minutes. After that it returns 24 * 60 = 1440 minutes and the counter stays at 4
        /// until it is reset.
        /// </summary>
        public double GetExponentialDelayForCounter()
        {
            if (_currentRetry < _retryCount)
            {
                _currentRetry++;
                LOG.Debug($"Retry attempt {_currentRetry} at querying discovery service.");
                return Math.Pow(2, _currentRetry + 1);
            }
            else
            {
                LOG.Debug("Too many queries to discovery service.");
            }

            return 24 * 60;
        }

        /// <summary>
        /// Same schedule as GetExponentialDelayForCounter (4, 8, 16, 32, then 1440 minutes) but on
        /// its own counter, _CpincurrentRetry.
        /// </summary>
        public double GetEDelayForCpin()
        {
            if (_CpincurrentRetry < _retryCount)
            {
                _CpincurrentRetry++;

                LOG.Debug($"CPIN Retry attempt {_CpincurrentRetry} at querying discovery service.");
                return Math.Pow(2, _CpincurrentRetry + 1);
            }
            else
            {
                LOG.Debug("Too many queries to CPIN discovery service.");
            }

            return 24 * 60;
        }

        private async Task<bool> WatcherDelayedStart()
        {
            // The wait is skipped when either registry flag asks for it. The || short-circuits, so
            // when IgnoreDelayStart is true DoFastStartup is not called and its one-shot flag
            // stays set for a later start. An exception while reading keeps the delay.
            bool delayed = true;
            try
            {

                if (IgnoreDelayStart() || DoFastStartup())
                {
                    delayed = false;
                }
            }
            catch (Exception e)
            {
                LOG.Error("Exception in delayed start: " + e.Message);
            }
            if (delayed)
            {


                LOG.Info($"Delaying for {DelayedStartIntervalInMin} minutes.");
                // Throws OperationCanceledException if the token is cancelled, and the exception
                // propagates out of BeforeOperations.
                await Task.Delay(TimeSpan.FromMinutes(DelayedStartIntervalInMin), cancellationToken);
            }

            return true;
        }

        /// <summary>
        /// Reads the policy value as an int. Registry.GetValue returns null when the key is
        /// missing, and returns the default (a bool false) when only the value is missing. Casting
        /// that bool to int throws, and the catch turns the failure into false. Only a stored 1
        /// returns true.
        /// </summary>
        private bool ShortenDriverCheckDelay()
        {
            try
            {
                object value = Registry.GetValue(Constants.SHPoliciesRegistryPath, Constants.DriverCheckDelayControl, false);
                if (value != null)
                {
                    if ((int)value == 1)
                    {
                        LOG.Debug("Shortening driver check delayed flag enabled.");
                        return true;
                    }
                    else
                    {
                        return false;
                    }
                }
                else
                {
                    return false;
                }

            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Compares the value's text, lower-cased, with "true". A string "True" skips the delay,
        /// while a DWORD 1 becomes "1" and does not. A missing value returns the default false,
        /// whose text is "false".
        /// </summary>
        private bool IgnoreDelayStart()
        {
            try
            {
                object value = Registry.GetValue(Constants.SHPoliciesRegistryPath, "IgnoreDelayedStart", false);
                if (value != null)
                {
                    string s_value = value.ToString().ToLower();
                    if (!string.IsNullOrEmpty(s_value) && (s_value == "true"))
                    {
                        LOG.Debug("Skipping delayed start.");
                        return true;
                    }
                    else
                    {
                        return false;
                    }
                }
                else
                {


                    return false;
                }

            }
            catch (Exception e)
            {
                LOG.Error("Exception in reading delayed start: " + e.Message);
                return false;
            }
        }
        /// <summary>
        /// One-shot fast-start flag. When the value is 1 it is reset to 0 before returning true, so
        /// only the next start skips the delay. A value that is not an int fails the cast and
        /// counts as false.
        /// </summary>
        private bool DoFastStartup()
        {
            try
            {
                object value = Registry.GetValue(Constants.SERVICES_SCAN_KEYPATH, "ServicesScanStartupMode", 0);
                if (value != null)
                {
                    if ((int)value == 1)
                    {
                        LOG.Debug("Skipping delayed start as startup flag is set.");
                        // Registry.SetValue with an int argument writes a DWORD, so the next read
                        // casts cleanly to 0.
                        Registry.SetValue(Constants.SERVICES_SCAN_KEYPATH, "ServicesScanStartupMode", 0);
                        return true;
                    }
                    else
                    {
                        return false;
                    }
                }
                else
                {


                    return false;
                }

            }
            catch (Exception e)
            {
                LOG.Error("Exception in reading delayed start: " + e.Message);
                return false;
            }
        }
        /// <summary>
        /// Looks up the first service name, then the fallback name; if neither exists the result is
        /// TPCORE_MISSING. Any status other than Running, including StartPending or Paused, counts
        /// as TPCORE_INSTALLED_BUT_STOPPED.
        /// </summary>
        private TPCoreDetectionFlag GetTPCoreServiceStatus()
        {
            bool b_TPCoreDetected = true;
            TPCoreDetectionFlag ServicesScanStatus = TPCoreDetectionFlag.UNKNOWN;
            ServiceController[] services;
            services = ServiceController.GetServices();
            ServiceController service = services.FirstOrDefault(s => s.ServiceName == "hpsvcsscan");
            if (service == null)
            {
                service = services.FirstOrDefault(s => s.ServiceName == "IXVEVO TechPulse Core");
                if (service == null)
                {
                    b_TPCoreDetected = false;
                    ServicesScanStatus = TPCoreDetectionFlag.TPCORE_MISSING;
                }
                
            }

            if (b_TPCoreDetected)
            {
                if (service.Status == ServiceControllerStatus.Running)
                {
                    ServicesScanStatus = TPCoreDetectionFlag.TPCORE_INSTALLED_AND_RUNNING;
                }
                else
                {
                    ServicesScanStatus = TPCoreDetectionFlag.TPCORE_INSTALLED_BUT_STOPPED;
                }
            }

            return ServicesScanStatus;
        }


        //
        // The check to determine TPCore is missing was a simple query. However some devices had 'laggy' return 
        // from the service manager i.e. bruteforce simple check will fail for some. Recipe would be
        // 1) SvcMgr states unknown, technically return as STOP state
        // 2) Check entire installation for TPCore
        // 3) Check if SvcScans were installed instead.
        // 4) If not, wait and query again. This will be iterated twice.
        // 
        // This will take sufficient time to drop the agent instead of if manager states were stuck
        // resulting in 2 instances installed

        private const int TPCoreMonitoringMaxRetry = 2;
        /// <summary>
        /// Gives the service TPCoreMonitoringMaxRetry (2) chances to reach Running. Each pass first
        /// waits 200000 ms, or 30000 ms with ReduceDriverCheckDelay, and then polls. A running
        /// service returns false at once. Two misses return true after about 400 seconds, or 60
        /// seconds with the shorter wait. These waits take no cancellation token.
        /// </summary>
        private async Task<bool> IsTpCoreMissing()
        {
            int counter = 0;

            while (counter < TPCoreMonitoringMaxRetry)
            {
                await Task.Delay(ReduceDriverCheckDelay ? (1000 * 30) : MonitorTPCoreSHTakeover);
                if (GetTPCoreServiceStatus() == TPCoreDetectionFlag.TPCORE_INSTALLED_AND_RUNNING)
                {
                    return false;
                }
                else
                { 
                    counter++; 
                }
            }
            return true;
        }


        /**
        * Two mode:
        * 1. Driver mode: Service Scan thread is running as driver - independent of TPCore state - absolute dormant
        * 2. Standalone mode: Service Scan thread exists on its own merit i.e. not as driver. The only event driven function running
        *    when the mode exists is to ensure that at no point of time does TPCore conflict.
        */
        private async Task AsyncMonitorForTPCore()
        {
            // LastKnownReportedState only suppresses repeated log lines. The start and stop
            // actions run on every poll and rely on the guards inside them to make repeats
            // harmless.
            TPCoreDetectionFlag LastKnownReportedState = TPCoreDetectionFlag.UNKNOWN;
            TPCoreDetectionFlag CurrentDetection;
            while (true)
            {
                CurrentDetection = GetTPCoreServiceStatus();
                // When the service is running, consent monitoring stops (which also calls
                // StopOperations) and analytics consent monitoring stops, so consent is handled by
                // one side only.
                if (CurrentDetection == TPCoreDetectionFlag.TPCORE_INSTALLED_AND_RUNNING)
                {
                    if (LastKnownReportedState != CurrentDetection)
                    {
                        LOG.Debug("IXVEVO Services Scan detected on device and running");
                    }
                    // Monitor devices to ensure that a) consent record is removed b) OTP is not in % context
                    StopConsentMonitoring();
                    if (IsMonitoringAnalyticsConsent)
                    {
                        ServicesScanDataClass.StopMonitoringAnalyticsConsent();
                        IsMonitoringAnalyticsConsent = false;
                    }

                }
                else if (CurrentDetection == TPCoreDetectionFlag.TPCORE_INSTALLED_BUT_STOPPED)
                {
                    // A stopped service is confirmed through IsTpCoreMissing, which can hold this
                    // loop for minutes before the usual 5-minute wait. If the service starts
                    // during that time, nothing changes on this pass.
                    if (LastKnownReportedState != CurrentDetection)
                    {
                        LOG.Debug("IXVEVO Services Scan detected but not running; waiting before enabling Standalone version (SH)");
                    }
                    if (await IsTpCoreMissing())
                    {
                        // only monitor consent event, all other services are failover - on separate thread if monitoring 
                        // detects record is written to registry, the agent flow is kick started.
                        //
                        if (LastKnownReportedState != CurrentDetection)
                        {
                            LOG.Info("Monitoring consent record since IXVEVO Services Scan is still not running");
                        }
                        StartConsentMonitoring();
                        if (!IsMonitoringAnalyticsConsent)
                        {
                            ServicesScanDataClass.StartMonitoringAnalyticsConsent();
                            IsMonitoringAnalyticsConsent = true;
                        }
                    }

                }
                else if (CurrentDetection == TPCoreDetectionFlag.TPCORE_MISSING)
                {
                    // When no service is found, monitoring starts at once, without the extra
                    // confirmation used for the stopped case.
                    if (LastKnownReportedState != CurrentDetection)
                    {
                        LOG.Info("Monitoring consent record since IXVEVO Services Scan is not present on device");
                    }
                    StartConsentMonitoring();
                    if (!IsMonitoringAnalyticsConsent)
                    {
                        ServicesScanDataClass.StartMonitoringAnalyticsConsent();
                        IsMonitoringAnalyticsConsent = true;
                    }
                }
                LastKnownReportedState = CurrentDetection;
                // No cancellation token is passed here, so this loop runs until the process ends.
                await Task.Delay(MonitorTPCoreIntervalInMS);
            }
        }

        /// <summary>
        /// Attaches OnConsentChanged before monitoring starts, so a change reported by the first
        /// check reaches the handler. The static flag keeps a second call from attaching the
        /// handler twice. A failure is logged and leaves the flag false, so a later call tries
        /// again.
        /// </summary>
        private void StartConsentMonitoring()
        {
            try
            {
                if (!IsMonitoringConsent)
                {
                    ConsentManager consentManager = ConsentManager.GetInstance();
                    consentManager.ConsentChanged += OnConsentChanged;
                    consentManager.StartMonitoringConsent(ConsentCheckIntervalInMin);
                    IsMonitoringConsent = true;
                }
            }
            catch (Exception e)
            {
                LOG.Error("Exception found in Start Consent Monitoring " + e.Message);
            }
        }

        /// <summary>
        /// Detaches the same handler that StartConsentMonitoring attached. StopOperations runs even
        /// when monitoring was not active.
        /// </summary>
        private void StopConsentMonitoring()
        {
            if (IsMonitoringConsent)
            {
                LOG.Debug("Pausing monitoring of consent record since IXVEVO Services Scan was detected");
                ConsentManager consentManager = ConsentManager.GetInstance();
                consentManager.ConsentChanged -= OnConsentChanged;
                consentManager.StopConsentMonitoring();
                IsMonitoringConsent = false;
            }
            //Stop operations incase consent is removed
            StopOperations();
        }

        /// <summary>
        /// Copied from ShowTrayIconEntitlements in SendNewEntitlements; it stays null until that
        /// branch first runs.
        /// </summary>
        public static List<string> ShowTrayServiceNames;


        /// <summary>
        /// Restarts discovery when a persisted app's JWT expires. StopOperations cancels the
        /// running loop, then StartOperations resets state, reloads config and begins a fresh query
        /// loop on a new token.
        /// </summary>
        private void OnTokenExpired(object sender, TokenExpiredEventArgs args)
        {
            try
            {
                StopOperations();
                LOG.Debug("Restarting DS thread since JWT token for " + args.EntitlementName + " has expired");
                SetTelemetryStatus("DSRestartTokenExp", true);
                StartOperations();
            }
            catch (Exception e)
            {
                LOG.Error(e.Message);
            }
        }

        /// <summary>
        /// Gates are checked in order, and the first that fails ends the call: IT policy disable,
        /// forced popup (shown without any later check), IsDeviceActiveCareEnrolled, Health Checker
        /// already present, the config switch, ShouldShowPopup, Windows notifications, AllowSupport
        /// consent, client name and entitlement, the new consent model, user logon, rejection, and
        /// snooze.
        /// </summary>
        private void OnClientEnrollmentCheck(object sender, OnEnrollmentCheckEventArgs args)
        {
            SetTelemetryStatus("HCPoupStart", true);

            if(DeviceInformation.DisableHealthCheckerPopups())
            {
                LOG.Debug("[Notifs] Health Checker notifications are disabled.");
                SetTelemetryStatus("IsHCPopupDisabledByIT", true);
                return;
            }

            if (DeviceInformation.IsForcePopupEnabled())
            {
                LOG.Info("[Notifs] Forced trigger of Health Checker notification popup");
                TroubleshooterPopupNotificationWrapper.RunTroubleshooterNotification("-n TroubleshooterPopup -d 60");
                SetTelemetryStatus("ForcePopupEnabled", true);
                return;
            }

            if (TroubleshooterPopupNotificationWrapper.IsDeviceActiveCareEnrolled())
            {
                LOG.Info("[Notifs] Device is ActiveCare enrolled");
                return;
            }

            // ReappearHCPopUpAfterDays from the manifest is passed to HealthCheckerExists along
            // with the presence check.
            if (DeviceInformation.HealthCheckerExists(ConfigManager.GetInstance().ManifestObject.Configuration.HealthCheckerPopup.ReappearHCPopUpAfterDays))
            {
                LOG.Debug("[Notifs] Health Checker already downloaded on device");
                SetTelemetryStatus("HealthCheckerDownload", true);
                return;
            }
            if (ConfigManager.GetInstance().ManifestObject.Configuration.HealthCheckerPopup.IsHealthCheckerPopupEnabled)
            {
                if (ShouldShowPopup())
                {
                    SetTelemetryStatus("ShouldShowPopup", true);

                    if (SmartHealthSupportTelemetry.SupportTelemetry.Instance.GetWindowsNotification())
                    {
                        if (IXVEVO.SmartHealth.Consent.ConsentManager.IsConsentFlagSet(IXVEVO.SmartHealth.Consent.ConsentFlagEnum.AllowSupport))
                        {
                            LOG.Info("[Notifs] Health Checker passes consent");
                        }
                        else
                        {
                            LOG.Info("[Notifs] Health Checker failed in consent");
                            return;
                        }


                        // When the client name or entitlement check fails, no branch below runs
                        // and the method ends with neither a popup nor telemetry for that case.
                        if (args.ClientAppName == "TechPulseClient" &&  CheckACEntitlement())
                        {
                            if (IXVEVO.SmartHealth.Consent.ConsentManager.GetInstance().IsNewConsentModel())
                            {
                                if (is_logged_on)
                                {
                                    // A rejected popup consent also clears
                                    // IsTroubleshooterPopupEnabled, which later stops RefirePopup.
                                    if (TroubleshooterPopupNotificationWrapper.GetPopupConsentState().Contains("Rejected"))
                                    {
                                        LOG.Info("[Notifs] Pop up is snoozed to never show again");
                                        SetTelemetryStatus("IsPopupSuppressed", true);
                                        IsTroubleshooterPopupEnabled = false;
                                        return;
                                    }

                                    // The state is lower-cased before the comparison, and a null
                                    // state is not "snoozed", so it shows the popup. Example:
                                    // "Snoozed" with snoozeUntil an hour in the past shows the
                                    // popup; with snoozeUntil an hour ahead it stays hidden.
                                    string userConsentState = TroubleshooterPopupNotificationWrapper.GetUserConsentState()?.ToLower();
                                    DateTime snoozeUntil = TroubleshooterPopupNotificationWrapper.GetSnoozeUtilTime();
                                    LOG.Info($"[Notifs] {userConsentState}, Yet snoozed: {snoozeUntil < DateTime.UtcNow}");

                                    if (userConsentState != "snoozed" 
                                         || (userConsentState == "snoozed" && snoozeUntil < DateTime.UtcNow))
                                    {
                                        SetTelemetryStatus("IsHCPopupDisplayed", true);
                                        TroubleshooterPopupNotificationWrapper.RunTroubleshooterNotification("-n TroubleshooterPopup -d 60");
                                        LOG.Info("[Notifs] Triggering Health Checker notification popup");
                                        return;
                                    }
                                    else
                                    {
                                        LOG.Info("[Notifs] Health Checker notification popup snoozed");
                                    }
                                }
                                else
                                {
                                    LOG.Info("[Notifs] User currently not logged on, will wait for logon event to trigger Health Checker notification popup");
                                    RefirePopupOnLogon = true;
                                }

                            }
                            else
                            {
                                LOG.Info("[Notifs] Health Checker pop up only enabled for G10 + G11 devices");
                                return;
                            }
                        }

                    }
                    else
                    {
                        LOG.Info("[Notifs] Windows notification is disabled on the device");
                        return;
                    }
                    
                }
                else
                {
                    SetTelemetryStatus("ShouldShowPopup", false);
                    return; 
                }
            }
            else
            {
                LOG.Info("[Notifs] Health Checker notification popup is disabled");
                return;
            }
        }

        /// <summary>
        /// Matches every name in the config's EntitlementSupport list against ServicePlans,
        /// ignoring case. ServicePlans is set only in the transition branch of SendNewEntitlements.
        /// An empty list, a null EntitlementSupport or any exception returns false.
        /// </summary>
        private bool CheckACEntitlement()
        {
            try
            {
                List<string> currentEntitlement = SmartHealthEngine.ServicePlans;
                currentEntitlement.ForEach(lst =>
                {
                    LOG.Info(lst);
                });
                if (currentEntitlement == null || !currentEntitlement.Any())
                {
                    LOG.Error("[Notifs] No entitlements found");
                    LOG.Info($"[Notifs] Entitlement list null: {currentEntitlement == null}, " + $"Count: {currentEntitlement?.Count ?? 0}");
                    return false;
                }


                bool isAllowed = false;
                if (ConfigManager.GetInstance().ManifestObject.Configuration.HealthCheckerPopup.EntitlementSupport!=null)
                {
                    isAllowed = ConfigManager.GetInstance().ManifestObject.Configuration.HealthCheckerPopup.EntitlementSupport
                        .Any(value => currentEntitlement.Contains(value, StringComparer.OrdinalIgnoreCase));
                }

                if (!isAllowed)
                {
                    LOG.Error("[Notifs] No activecare entitlements found");
                }
                return isAllowed;
            }

            catch (Exception ex1)
            {
                LOG.Error("[Notifs] Entitlement match failed: " + ex1.Message);
                return false;
            }
        }

        /// <summary>
        /// Applies the config filters in order and returns false at the first that blocks: country,
        /// then domain membership, then tenant. Allow and deny lists share one rule: an allowlist
        /// without "*" must contain the value, and a denylist without "*" must not contain it. A
        /// "*" in a denylist switches that list off rather than blocking everything. Example:
        /// allowlist ["US"], denylist ["*"] and code "us" passes, since matching ignores case. Any
        /// exception returns false.
        /// </summary>
        private bool ShouldShowPopup()
        {
            HealthCheckerPopupSupport healthCheckerPopupSupport = ConfigManager.GetInstance().ManifestObject.Configuration.HealthCheckerPopup;
            try
            {
                string countryCode = GetCountryCode();
                GenericStringToList(AllowedDomainList);
                if ((!healthCheckerPopupSupport.HCPopupEnabledCountries.Contains("*") && !healthCheckerPopupSupport.HCPopupEnabledCountries.Contains(countryCode, StringComparer.OrdinalIgnoreCase))
                    || (!healthCheckerPopupSupport.HCPopupDisabledCountries.Contains("*") && healthCheckerPopupSupport.HCPopupDisabledCountries.Contains(countryCode, StringComparer.OrdinalIgnoreCase)))
                {
                    LOG.Info("[Notifs] Health Checker notifications disabled for " + countryCode);
                    SetTelemetryStatus("HCPopupDisableCounrty", true);
                    return false;
                }

                // AllowAllDomainDevices skips the whole domain block, including the domain
                // denylist.
                if (!healthCheckerPopupSupport.AllowAllDomainDevices)
                {
                    DomainVerification domainVerification = new DomainVerification();
                    if (domainVerification.IsDomainJoined())
                    {
                        SetTelemetryStatus("IsDomainJoined", true);
                        if (!healthCheckerPopupSupport.DomainJoinedDevicesEnabled)
                        {
                            LOG.Info("[Notifs] Health Checker notifications disabled for domain joined devices");
                            return false;
                        }
                        // The domain denylist follows the same "*" rule: a "*" entry switches it
                        // off.
                        if (!healthCheckerPopupSupport.DomainDenylist.Contains("*") && domainVerification.VerifyDomainList(healthCheckerPopupSupport.DomainDenylist))
                        {
                            LOG.Info("[Notifs] Health Checker notifications disabled for this domain");
                            return false;
                        }
                    }
                    else
                    {
                        SetTelemetryStatus("IsDomainJoined", false);
                        if (!healthCheckerPopupSupport.NonDomainJoinedDevicesEnabled)
                        {
                            LOG.Info("[Notifs] Health Checker notifications disabled for non domain joined devices");
                            return false;
                        }
                    }
                }

                // AllTenantsEnabled returns true before any tenant list is read.
                if (healthCheckerPopupSupport.AllTenantsEnabled)
                {
                    LOG.Info("[Notifs] Health Checker notifications enabled for all tenants");
                    SetTelemetryStatus("AllTenantsEnabled", true);
                    return true;
                }
                else
                {
                    // A holding tenant is one whose TenantId appears in HoldingTenantAllowlist
                    // (see IsHoldingTenant). Every other tenant, including the empty default, goes
                    // through the named-tenant lists.
                    if (IsHoldingTenant())
                    {
                        LOG.Info("[Notifs] Health Checker notifications device is holding tenant device");
                        SetTelemetryStatus("IsHoldingTenant", true);
                        if (!healthCheckerPopupSupport.HoldingTenantEnabled)
                        {
                            LOG.Info("[Notifs] Health Checker notifications is disabled for holding tenant devices");
                            SetTelemetryStatus("HoldingTenantEnabled", false);
                            return false;
                        }

                        if ((!healthCheckerPopupSupport.HoldingTenantAllowlist.Contains("*") && !healthCheckerPopupSupport.HoldingTenantAllowlist.Contains(TenantId, StringComparer.OrdinalIgnoreCase))
                            || (!healthCheckerPopupSupport.HoldingTenantDenylist.Contains("*") && healthCheckerPopupSupport.HoldingTenantDenylist.Contains(TenantId, StringComparer.OrdinalIgnoreCase)))
                        {
                            LOG.Info("[Notifs] Health Checker notifications is disabled for " + TenantId);
                            SetTelemetryStatus("HoldingTenantEnabled", false);
                            return false;
                        }

                    }
                    else
                    {
                        if (!healthCheckerPopupSupport.NamedTenantEnabled)
                        {
                            LOG.Info("[Notifs] Health Checker notifications is disabled for named tenant");
                            SetTelemetryStatus("NamedTenantEnabled", false);
                            return false;
                        }

                        if ((!healthCheckerPopupSupport.NamedTenantAllowlist.Contains("*") && !healthCheckerPopupSupport.NamedTenantAllowlist.Contains(TenantId, StringComparer.OrdinalIgnoreCase))
                            || (!healthCheckerPopupSupport.NamedTenantDenylist.Contains("*") && healthCheckerPopupSupport.NamedTenantDenylist.Contains(TenantId, StringComparer.OrdinalIgnoreCase)))
                        {
                            LOG.Info("[Notifs] Health Checker notifications is disabled for " + TenantId);
                            SetTelemetryStatus("NamedTenantEnabled", false);
                            return false;

                        }
                    }
                }

            }
            catch (Exception e)
            {
                LOG.Info("Error occured while verification of health checker popup eligibility " + e.Message);
                SetTelemetryStatus("ShouldShowPopupException", true);
                return false;
            }
            
            LOG.Info("[Notifs] Health Checker notifications passes all checks");
            return true;
        }

        /// <summary>
        /// Takes three characters starting two places after the last '#' in the upper-cased build
        /// id. Example: "ABC#XUSA" has its last '#' at index 3, so Substring(5, 3) gives "USA". A
        /// build id too short for that throws, is logged and yields an empty string, which passes
        /// the country check only when the enabled list holds "*".
        /// </summary>
        private string GetCountryCode()
        {
            try
            {
                string buildID = GetBuildId().ToUpper();
                return buildID.Substring(buildID.LastIndexOf('#')+2,3);
            }
            catch (Exception exc)
            {
                LOG.Info("Error occured while getting country code " + exc.Message);
            }
            return string.Empty;
        }

        /// <summary>
        /// Uses plain List.Contains, so unlike the list checks in ShouldShowPopup this match is
        /// case-sensitive.
        /// </summary>
        private bool IsHoldingTenant()
        {
            return ConfigManager.GetInstance().ManifestObject.Configuration.HealthCheckerPopup.HoldingTenantAllowlist.Contains(SmartHealthEngine.TenantId); 
        }

        /// <summary>
        /// Every consent change first stops operations. Operations restart for CPIN, and for any
        /// other non-empty consent that lacks Undefined; Undefined or an empty set leaves them
        /// stopped. The PinType registry value then records the outcome: cpin, Undefined, Rejected
        /// for an empty set, otherwise dpin. CPIN wins when the set also holds Undefined.
        /// </summary>
        private void OnConsentChanged(object sender, ConsentChangeEventArgs args)
        {
            // always stop operations incase of a change in consent.
            StopOperations();

            if (args.NewConsent.Contains(IXVEVO.SmartHealthLib.Enums.ConsentStatus.CPIN))
            {
                // When the enrollment config holds a CPIN, EncryptEnrollConfigFile is called
                // before the discovery query starts.
                if (!string.IsNullOrEmpty(EnrollmentManager.GetCpinFromEnrollConfig(false)))
                {
                    if (EnrollmentManager.EncryptEnrollConfigFile())
                    {
                        LOG.Error("Enrollment config file could not be encrypted. Check if the enrollment config file is already encrypted.");
                    }
                    else {
                        LOG.Info("Enrollment config file already encrypted");
                    }
                }

                LOG.Debug("Consent record was detected in the form on enrollment config file. Proceeding to query Discovery Service using CPIN");
                
                StartOperations();
            }
            else if (args.NewConsent.Contains(IXVEVO.SmartHealthLib.Enums.ConsentStatus.Undefined) || !args.NewConsent.Any())
            {
                LOG.Debug("Consent record was not found. Update device consent if you wish to continue with operations.");
            }
            else
            {
                LOG.Debug("Consent detected on device. Proceeding to query Discovery Service using DPIN");
                StartOperations();
            }

            try
            {
                // CreateSubKey opens the key or creates it. This write happens after
                // StartOperations, so a failure here is only logged and does not undo the start.
                using (RegistryKey consentpinkey = Microsoft.Win32.Registry.LocalMachine.CreateSubKey("SOFTWARE\\Policies\\IXVEVO\\Consent", true))
                {
                    if (args.NewConsent.Contains(IXVEVO.SmartHealthLib.Enums.ConsentStatus.CPIN))
                    {
                        consentpinkey.SetValue("PinType", "cpin");
                    }
                    else if (args.NewConsent.Contains(IXVEVO.SmartHealthLib.Enums.ConsentStatus.Undefined))
                    {
                        consentpinkey.SetValue("PinType", "Undefined");
                    }
                    else if (!args.NewConsent.Any())
                    {
                        consentpinkey.SetValue("PinType", "Rejected");
                    }
                    else
                    {
                        consentpinkey.SetValue("PinType", "dpin");
                    }
                }

                SetTelemetryStatus("ConsentChanged", true);
            }
            catch
            {
                LOG.Warn("Could not write registry data PinType.");
                SetTelemetryStatus("ConsentChanged", false);
            }
        }


        /// <summary>
        /// Only changes the log line in LoadNewEntitlements; nothing sets it back to true.
        /// </summary>
        private bool FirstTimeEntitlementLoading = true;

        /// <summary>
        /// Runs until the token captured in loopToken is cancelled. Each pass queries the discovery
        /// service and records the response code in the registry. A non-200 code, a failed
        /// signature check or an exception waits by GetExponentialDelayForCounter before retrying.
        /// A verified payload is parsed, sent, used for one-shots and loaded, and the next query
        /// follows EntitlementCheckInterval minutes later.
        /// </summary>
        private async void AsyncDSQueryWithRetry()
        {

            try
            {
                using (RegistryKey policykey = Microsoft.Win32.Registry.LocalMachine.CreateSubKey("SOFTWARE\\Policies\\IXVEVO\\Consent", true))
                {
                    // Set to 0 before the first query, so the stored code does not reflect an
                    // earlier run until this loop's first query finishes.
                    policykey.SetValue("DiscoveryResponseCode", 0);
                }
            }
            catch
            {
                LOG.Warn("Could not write registry data DiscoveryResponseCode.");
            }

            

            // The loop keeps the token it started with: a restart replaces the field while a
            // query of this loop may still be pending.
            CancellationToken loopToken = cancellationToken;
            while (true)
            {
                // Checked only at the top of each pass. A cancel during a timer makes the timer
                // return early, and the next pass ends the loop here.
                if (loopToken.IsCancellationRequested)
                {
                    LOG.Debug("Cancellation was requested. Stopping discovery service query task.");
                    return;
                }
                try
                {

                    LOG.Info("Querying for entitlements.");
                    DeviceURLResponseResult discoveryCheck = await GetEntitlements();

                    try
                    {
                        using (RegistryKey policykey = Microsoft.Win32.Registry.LocalMachine.CreateSubKey("SOFTWARE\\Policies\\IXVEVO\\Consent", true))
                        {
                            policykey.SetValue("DiscoveryResponseCode", discoveryCheck.ResponseCode);
                        }
                    }
                    catch
                    {
                        LOG.Warn("Could not write registry data DiscoveryResponseCode.");
                    }

                    // Code 0 is logged as a query that did not complete, and every non-200 code
                    // takes the same backoff. Example: after three failed passes the waits were 4,
                    // 8 and 16 minutes; a fifth failure in a row waits 1440 minutes.
                    if (discoveryCheck.ResponseCode != 200)
                    {
                        if (discoveryCheck.ResponseCode == 0)
                        {
                            LOG.Info("Discovery service query not completed; possible network issue.");
                        }
                        else
                        {
                            LOG.Info($"Discovery service query returned status code {discoveryCheck.ResponseCode}.");
                        }
                        double newDelayTime = GetExponentialDelayForCounter();

                        await SetDSQueryTimer(newDelayTime);
                        continue;
                    }
                    DeviceULRResponsePayload newEntitlements = discoveryCheck.ResponsePayload;

                    if (!VerifyNewEntitlements(newEntitlements))
                    {
                        SetTelemetryStatus("VerifyDSSignature", false);
                        LOG.Debug("New Entitlement verification failed.");
                        double newDelayTime = GetExponentialDelayForCounter();
                        await SetDSQueryTimer(newDelayTime);
                        continue;
                    }

                    SetTelemetryStatus("VerifyDSSignature", true);
                    // For CPIN-authorised responses the enroll state becomes ToReEnroll when
                    // GetTPEnrollState reports true, otherwise ToFreshEnroll. Other responses
                    // leave the enroll state unchanged.
                    if (discoveryCheck.RequestAuthority == IXVEVO.SmartHealth.DeviceULR.ULRRequestType.CPIN)
                    {
                        if (DeviceInformation.GetTPEnrollState())
                        {
                            DeviceInformation.SetEnrollState(Convert.ToInt32(Constants.EnrollState.ToReEnroll));
                        }
                        else
                        {
                            DeviceInformation.SetEnrollState(Convert.ToInt32(Constants.EnrollState.ToFreshEnroll));
                        }
                    }
                    DeviceInformation.ServiceEntitlements = ParseServiceEntitlements(newEntitlements);

                    // Called for every verified response, not only when the payload changed.
                    SendNewEntitlements(newEntitlements);

                    // One-shot failures are caught here, so they do not send the loop down the
                    // outer backoff path.
                    if (ConfigManager.GetInstance().OneShotEntitlementsEnabled())
                    {
                        try
                        {
                            ProcessOneShotEntitlements(discoveryCheck.ResponsePayload);
                        }
                        catch (Exception exc)
                        {
                            LOG.Error("Exception thrown while processing one shots, error:" + exc.Message);
                        }
                    }
                    // Kick off Watcher Engine here
                    if (newEntitlements != null && !newEntitlements.Equals(currentEntitlements))
                    {
                        // Whether a payload counts as new depends on
                        // DeviceULRResponsePayload.Equals. Because currentEntitlements is null
                        // after SetInitialState, the first success of each start always loads.
                        LoadNewEntitlements(newEntitlements);
                    }

                    // EntitlementCheckInterval is treated as minutes, because SetDSQueryTimer
                    // passes it to TimeSpan.FromMinutes.
                    int value = ConfigManager.GetInstance().ManifestObject.Configuration.EntitlementCheckInterval;
                    _currentRetry = 0;//We reset the counter here.
                    await SetDSQueryTimer(value);
                }
                catch (Exception ex)
                {
                    LOG.Debug("Failed to obtain new entitlements - exception thrown.");
                    LOG.Debug(ex.Message);
                    double newDelayTime = GetExponentialDelayForCounter();
                    await SetDSQueryTimer(newDelayTime);
                }
            }
        }

        /// <summary>
        /// Waits on the cancellationToken field as it is at the time of the call, not on the loop's
        /// captured token. Cancellation ends the wait early and is swallowed (only
        /// TaskCanceledException is caught), so the caller moves on to its next check.
        /// </summary>
        private async Task SetDSQueryTimer(double timeInMinutes)
        {
            try
            {
                LOG.Debug($"Querying discovery service in {timeInMinutes} Minutes.");
                await Task.Delay(TimeSpan.FromMinutes(timeInMinutes), cancellationToken);
            }
            catch (TaskCanceledException)
            {
                LOG.Debug($"Cancelling DSQueryTimer of {timeInMinutes}");
            }
        }

        /// <summary>
        /// Builds a semicolon list of service names and the entitlements decoded from each JWT.
        /// After each item the string is split on ';', duplicates are dropped through a HashSet,
        /// and the pieces are joined again. A null payload or an empty ServiceMapData gives an
        /// empty string. Example: one item "S" whose token decodes to "a;a" gives "S;a;a", then
        /// "S;a".
        /// </summary>
        private string ParseServiceEntitlements(DeviceULRResponsePayload payload)
        {
            if (payload == null || payload.ServiceMapData.Count < 1)
            {
                return "";
            }
            string fullscopes = "";
            foreach (ServiceMapItem map in payload.ServiceMapData)
            {
                fullscopes += map.ServiceName + ";";
                JwtTokenValidator jTokenValidator = new JwtTokenValidator(map.Jwt);
                fullscopes += jTokenValidator.DecodeEntitlements();
                var splitString = fullscopes.Split(';');
                HashSet<string> entitlementSet = new HashSet<string>();
                foreach (string scope in splitString)
                {
                    if (!entitlementSet.Contains(scope))
                        entitlementSet.Add(scope);
                }
                fullscopes = string.Join(";", entitlementSet);
            }
            return fullscopes;
        }

        /// <summary>
        /// Rechecks only the IT policy, the user-rejection flag and the config switch before
        /// showing the popup. The country, domain and tenant filters are not applied here. Any
        /// exception is swallowed.
        /// </summary>
        public static void RefirePopup()
        {
            try
            {
                if (DeviceInformation.DisableHealthCheckerPopups())
                {
                    LOG.Debug("[Notifs] Services Scan popups are disabled in the registry. Skipping Notification.");
                    return;
                }
                if (!IsTroubleshooterPopupEnabled)
                {
                    LOG.Debug("[Notifs] Health checker notifications are disabled by user.");
                    return;
                }
                if (!ConfigManager.GetInstance().ManifestObject.Configuration.HealthCheckerPopup.IsHealthCheckerPopupEnabled)
                {
                    LOG.Debug("[Notifs] Health Checker notifications are disabled via config.");
                    return;
                }

                LOG.Info("[Notifs] Triggering Health Checker notification popup");
                TroubleshooterPopupNotificationWrapper.RunTroubleshooterNotification("-n TroubleshooterPopup -d 60");
            }
            catch (Exception)
            { }
        }

        /// <summary>
        /// Creates a discovery client for the configured endpoint, using the current token. Any
        /// exception returns a new DeviceURLResponseResult, which the query loop handles by its
        /// response code like any other failure.
        /// </summary>
        public async Task<DeviceURLResponseResult> GetEntitlements()
        {
            try
            {
                DeviceULRCheck discoveryCheck = new DeviceULRCheck(ConfigManager.GetInstance().GetDiscoveryServiceEndpoint());
                discoveryCheck.SetCancellationToken(cancellationToken);
                SetTelemetryStatus("DSEligibility", true);
                return await discoveryCheck.DoDeviceDiscovery();
            }
            catch
            {
                LOG.Error("Could not query discovery service.");
                SetTelemetryStatus("DSEligibility", false);
                return new DeviceURLResponseResult();
            }
        }

        /// <summary>
        /// Records the payload first, so the loop's next Equals check sees it even if loading fails
        /// below. Persistence is then stopped, apps are rebuilt from the payload and the manifest,
        /// handlers are attached, and persistence restarts with the current token.
        /// </summary>
        public async void LoadNewEntitlements(DeviceULRResponsePayload entitlements)
        {
            currentEntitlements = entitlements;

            try
            {
                if (FirstTimeEntitlementLoading)
                {
                    LOG.Debug("Loading entitlements");
                    FirstTimeEntitlementLoading = false;
                }
                else
                {
                    LOG.Debug("Stopping Persistence due to entitlement changes.");
                }
                WatcherEngine.QuitPersitingEntitledApps();
                List<WatchedApp> persistedApps = MapDSPayloadToManifest(currentEntitlements, ConfigManager.GetInstance().ManifestObject, MakeTrayIconVisible);
                // The for-each on app is just to hook up a whole bunch of events
                // this app loop handles all apps and not just services scan as both FLIP & its payload along
                // with Techpulse & it's payload can be piggybacked within the same JWT token and required to install
                // will be expanded to all using friendly name.
                foreach (WatchedApp app in persistedApps)
                {
                    // Every persisted app reports token expiry to OnTokenExpired, which restarts
                    // discovery.
                    app.OnTokenExpiry += OnTokenExpired;

                    // Only the named client app gets the enrollment-check handler and the popup
                    // timing values, and only while IT policy allows Health Checker popups at load
                    // time.
                    if (app.ClientAppName == "TechPulseClient" && !DeviceInformation.DisableHealthCheckerPopups())
                    {
                        app.OnEnrollmentCheck += OnClientEnrollmentCheck;
                        app.HealthCheckPopupTotalWaitTime = ConfigManager.GetInstance().ManifestObject.Configuration.HealthCheckerPopup.TotalWaitTimeOut;
                        app.HealthCheckPopupTimeInterval = ConfigManager.GetInstance().ManifestObject.Configuration.HealthCheckerPopup.WaitInterval;
                    }
                }

                // Handlers are attached before persistence starts, so events raised during
                // persistence find them in place.
                WatcherEngine.PersistEntitledApps(cancellationToken);

                if (ConfigManager.GetInstance().IsPopupFeatureEnabled())
                {
                    foreach (WatchedApp persistedApp in persistedApps)
                    {
                        LOG.Debug(persistedApp.ClientAppName ?? "");
                    }
                }
                LOG.Debug("Persisting apps with new entitlements.");
            }
            catch (Exception ex)
            {
                LOG.Error(ex.Message);
            }
        }
        /// <summary>
        /// Unloads the previously persisted apps first. For each service map item it maps the
        /// service name to manifest client-app names and then to WatchedApp objects. It registers
        /// those apps with WatcherEngine together with the item's JWT, its server public key and
        /// the tray visibility. The returned list gathers the apps of all items in payload order.
        /// </summary>
        public static List<WatchedApp> MapDSPayloadToManifest(DeviceULRResponsePayload payload, ConfigManifest.ConfigManifest ManifestClientApps, bool IsTrayVisible)
        {
            List<WatchedApp> loadedWatchedApps = new List<WatchedApp>();
            WatcherEngine.UnloadPersistedApps();
            foreach (ServiceMapItem map in payload.ServiceMapData)
            {
                List<string> ClientAppNames = ConfigManager.GetClientAppsForService(ConfigManager.GetClientAppsByServiceName(ManifestClientApps, map.ServiceName));

                List<WatchedApp> LoadedApps = ConfigManager.GetClientAppsByNames(ConfigManager.ManifestApps, ClientAppNames);
                WatcherEngine.LoadPersistedApps(LoadedApps, map.Jwt, map.ServerPublicKey, IsTrayVisible);
                loadedWatchedApps.AddRange(LoadedApps);
            }
            return loadedWatchedApps;
        }

        /*
         * One Shot Support Overview
         * The payload from discovery service will contain apps with entitlements used to trigger one shot operations,
         * where the manifest contains the required info to run the one shot install (if not present already)
         * & optionally run detectionCleanup and replacementsCleanup operations
         * The process is handled within this function
         * One shot definitions are managed separately from the config manifest and loaded from the appropriate folder
         * if present, or downloaded and installed from the link included in the manifest if needed
         * The SendJWTToken function is NOT used for one shots as that is related to entitlement persistence
         */

        public static void ProcessOneShotEntitlements(DeviceULRResponsePayload newEntitlements, bool testMode = false)
        {
            // Get the current Configuration file
            ConfigManifest.ConfigManifest manifest = ConfigManager.GetInstance().ManifestObject;
            // Loop through each ServiceMapItem in the DeviceULRPayload
            foreach (ServiceMapItem map in newEntitlements.ServiceMapData)
            {
                // Need to get all the service mad items
                List<string> serviceNames = new List<string>();
                //First the serviceNames based on the token list
                JwtTokenValidator jTokenValidator = new JwtTokenValidator(map.Jwt);


                // In test mode FoundOneShots is recreated at the start of each service map item,
                // and names are added to it only while QA logging is on. Test mode also skips
                // RemediateApp.
                if (testMode)
                {
                    FoundOneShots = new List<string>();
                }

                // Service names from a validated token come first, then the map item's own name.
                // An invalid token leaves only the map item's name.
                if (jTokenValidator.ValidateToken(out JwtTokenPayload jwt))
                {
                    serviceNames.AddRange(jwt.ServiceName ?? new List<string>());
                }

                // Then the main service name
                serviceNames.Add(map.ServiceName);
                // Now process each ServiceMapItem in the oneShotEntitlements portion of the config manifest

                foreach (OneShotServiceMapItem item in manifest.Manifest.OneShotEntitlements)
                {
                    // If the serviceNames list contains the EntitlementName

                    if (serviceNames.Contains(item.EntitlementName, StringComparer.OrdinalIgnoreCase))

                    {
                        if (DeviceInformation.IsQALoggingToggleON())
                        {
                            LOG.Debug("OneShotEntitlement " + item.EntitlementName + " in payload");
                            if (testMode)
                            {
                                FoundOneShots.Add(item.EntitlementName);
                            }
                        }
                        // create a list of the apps to be processed
                        List<string> appsToLoad = item.IncludedOneShotApps.Select(app => app.Name).ToList();

                        // Load them up from the Manifest section OneShotClientApps

                        //----------Debug Logging-------------------
                        if (DeviceInformation.IsQALoggingToggleON())
                        {
                            foreach (string key in appsToLoad)
                            {
                                LOG.Debug("OneShotApp " + key + " to be loaded");
                            }
                        }

                        //-----------End Debug Logging--------------
                        List<OneShotApp> appsToExecute = ConfigManager.GetOneShotAppsByNames(ConfigManager.OneShotApps, appsToLoad);

                        // A null lookup result ends the whole method, so later one-shot items and
                        // later service map items are not processed.
                        if (appsToExecute == null)
                        {
                            LOG.Error("Error, specified one shot apps may not be present in the manifest.");
                            return;
                        }

                        // Loop through each app & set the jwt token if specified

                        foreach (OneShotApp singleApp in appsToExecute)

                        {
                            // Per-app settings are found by exact, case-sensitive name, while
                            // entitlement names above match ignoring case. An app with no matching
                            // entry is skipped.
                            IncludedOneShotAppItem currentIncludedOneShotAppItem = item.IncludedOneShotApps.FirstOrDefault(app => app.Name == singleApp.ClientAppName);

                            if (currentIncludedOneShotAppItem != null)
                            {
                                // Set the token, if needed
                                if (currentIncludedOneShotAppItem.AddToken)

                                {
                                    // The JWT and the installer's AddToken flag are set together
                                    // for each app, so they agree on whether a token accompanies
                                    // the install.
                                    singleApp.SetJWTToken(map.Jwt);
                                    singleApp.Installer.AddToken = true;
                                }
                                else
                                {
                                    singleApp.SetJWTToken(string.Empty);
                                    singleApp.Installer.AddToken = false;
                                }

                                //Start the install (or remediate)
                                if (!testMode) singleApp.RemediateApp();
                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Handles only the two service names listed in the condition. For each one it rebuilds the
        /// installer entry of the app installed by tminstaller, updates that installer as config
        /// allows, validates the JWT and updates tray visibility and the stored tenant data. It
        /// then sends the JWT, unless a device whose token lists FLIP_ENTITLEMENT lacks its
        /// threshold key. Any exception ends the whole method after logging.
        /// </summary>
        public static void SendNewEntitlements(DeviceULRResponsePayload newEntitlements)
        {
            LOG.Info("SendNewEntitlements");
            try
            {
                ConfigManifest.ConfigManifest manifest = ConfigManager.GetInstance().ManifestObject;
                foreach (ServiceMapItem map in newEntitlements.ServiceMapData)
                {
                    if (map.ServiceName == "Techpulse" || map.ServiceName == "Smart Support")
                    {
                        bool bSendToken = true;
                        List<string> ClientAppNames = ConfigManager.GetClientAppsForService(ConfigManager.GetClientAppsByServiceName(manifest, map.ServiceName));
                        List<WatchedApp> LoadedApps = ConfigManager.GetClientAppsByNames(ConfigManager.ManifestApps, ClientAppNames);
                        WatchedApp LoadedApp = ConfigManager.GetWatchedAppByInstallerName("tminstaller", LoadedApps);
                        if (LoadedApp != null)
                        {


                            // A new Installer is built from the loaded one, copying its download
                            // and run settings and taking DoNotCheckForUpdatesIfPresent from the
                            // config, and it replaces LoadedApp.Installer.
                            var updatedTAInstaller = new Installer()
                            {
                                Name = "tminstaller",
                                DownloadURL = LoadedApp.Installer.DownloadURL,
                                FileName = LoadedApp.Installer.FileName,
                                Folder = LoadedApp.Installer.Folder,
                                Publisher = LoadedApp.Installer.Publisher,
                                CommandParams = LoadedApp.Installer.CommandParams,
                                DoNotCheckForUpdatesIfPresent = ConfigManager.GetInstance().ManifestObject.Configuration.DoNotUpdateTAInstallerIfPresent
                            };

                            LoadedApp.Installer = updatedTAInstaller;
                        }
                        // With no app installed by tminstaller there is no installer to send this
                        // service's token to; the next service is still processed.
                        if (LoadedApp == null)
                        {
                            continue;
                        }
                        bool updated = LoadedApp.Installer.InstallerIsValidAndPresent();
                        SetTelemetryStatus("ValidTAIPresent", updated);

                        // With DoNotUpdateTAInstallerIfPresent set, the installer is updated only
                        // when it is invalid or missing, passing true as the last argument.
                        // Otherwise the update check always runs, passing true only when the
                        // installer is invalid or missing.
                        if (manifest.Configuration.DoNotUpdateTAInstallerIfPresent)
                        {
                            if (!updated)
                            {
                                LOG.Debug("Flag set not to update TAI, but current TAI is not valid or present - updating");
                                UpdateManager.CheckForTAIUpdate(LoadedApp.Installer.FileName, LoadedApp.Installer.Folder, LoadedApp.Installer.DownloadURL, LoadedApp.Installer.Publisher, true);
                            }
                        }
                        else
                        {
                            UpdateManager.CheckForTAIUpdate(LoadedApp.Installer.FileName, LoadedApp.Installer.Folder, LoadedApp.Installer.DownloadURL, LoadedApp.Installer.Publisher, !updated);

                        }


                        // FLIP only token here
                        List<string> serviceList = new List<string>();
                        JwtTokenValidator jTokenValidator = new JwtTokenValidator(map.Jwt);
                        bool isFLIPPresent = false;
                        bool IsValidated = jTokenValidator.ValidateToken(out JwtTokenPayload jwt);
                        SetTelemetryStatus("VerifyJWTSendToTAI", IsValidated);
                        if (IsValidated)
                        {
                            serviceList.AddRange(jwt.ServiceName ?? new List<string>());
                            // With the transition flag set, the tray stays visible, and the JWT's
                            // allowed domains, tenant id and service names are stored for the
                            // popup checks. Otherwise visibility comes from
                            // ShowTrayIconEntitlements, as below.
                            if (TrayVisibilityControl.IsTransitionFlagSet())
                            {
                                MakeTrayIconVisible = true;
                                AllowedDomainList = string.Join(", ", jwt.Config.AllowedDomains);
                                TenantId = jwt.TenantId;
                                ServicePlans = jwt.ServiceName?.ToList();
                                ServicePlans?.ForEach(lst =>
                                {
                                    LOG.Info($"[Notifs] {lst}");
                                });
                            }
                            else
                            {
                                SHConfiguration scanConfig = ConfigManager.GetInstance().ManifestObject.Configuration;

                                ShowTrayServiceNames = scanConfig.ShowTrayIconEntitlements;

                                var smartSupportTrayVisibleOnInstall = scanConfig.SmartSupportTrayVisibleOnInstall;

                                bool hasWildcard = ShowTrayServiceNames.Contains("*");

                                if (DeviceInformation.IsQALoggingToggleON())
                                {
                                    foreach (string name in ShowTrayServiceNames)
                                    {
                                        LOG.Debug("Entitlement from config for showing tray icon :" + name);
                                    }
                                }
                                // The single-service case applies only when the token lists
                                // exactly one service and that service equals the literal compared
                                // below.
                                bool isSmartSupportOnlyDevice = serviceList?.Count == 1;

                                if (serviceList is IEnumerable<string> listOfServices)
                                {
                                    foreach (string serviceName in listOfServices ?? Enumerable.Empty<string>())
                                    {

                                        if (DeviceInformation.IsQALoggingToggleON())
                                        {
                                            LOG.Debug("Entitlements for the device :" + serviceName);
                                        }
                                    }
                                }

                                // The rules run in this order. A single-service device without
                                // SmartSupportTrayVisibleOnInstall hides the icon even if the
                                // config list holds "*". Otherwise, without "*" the icon shows
                                // only if some service is in the list (case-sensitive), and with
                                // "*" it shows. Example: services ["A","B"] with list ["B"] shows
                                // the icon; with list ["C"] it hides it.
                                if (isSmartSupportOnlyDevice && serviceList.ElementAtOrDefault(0) == "Smart Support" && !smartSupportTrayVisibleOnInstall)
                                {
                                    MakeTrayIconVisible = false;
                                }
                                else if (!hasWildcard)
                                {
                                    MakeTrayIconVisible = false;
                                    foreach (var services in serviceList)
                                    {
                                        if (ShowTrayServiceNames.Contains(services))
                                        {
                                            MakeTrayIconVisible = true;
                                            break;
                                        }
                                    }
                                }
                                else
                                {
                                    MakeTrayIconVisible = true;
                                }
                            }
                            // Only a validated token can set isFLIPPresent.
                            isFLIPPresent = serviceList.Contains(FLIP_ENTITLEMENT);
                        }
                        LOG.Debug("Authority Received from server is:" + jwt.Authority);
                        // The hold-back applies only when FLIP_ENTITLEMENT is present and the
                        // authority differs from CPIN_AUTHORITY. The shared
                        // WatcherEngine.isFlipwithNoThresholdKey flag is true unless the device is
                        // FLIP-ready and ThresholdKeyValue is true. While it is true, the token is
                        // not sent for this item.
                        if (isFLIPPresent && (!jwt.Authority.Equals(CPIN_AUTHORITY)))
                        {
                            LOG.Info("SendNewEntitlements: FLIP Entitled device");
                            // Fix for FLIP at SmartHealthEngine
                            bool bThreshholdKeyStatus = false;

                            if (CheckIfDeviceFLIPReady())
                            {
                                bThreshholdKeyStatus = ThresholdKeyValue;
                            }

                            LOG.Info("SendNewEntitlements:bThreshholdKeyStatus " + bThreshholdKeyStatus.ToString());

                            if (!bThreshholdKeyStatus)
                            {
                                WatcherEngine.isFlipwithNoThresholdKey = true;

                            }
                            else
                            {
                                WatcherEngine.isFlipwithNoThresholdKey = false;
                            }
                            // Fix for FLIP at SmartHealthEngine
                            if (WatcherEngine.isFlipwithNoThresholdKey)
                            {
                                LOG.Info("SendNewEntitlements: FLIP is not provisioned hence bSendToken = false;");
                                bSendToken = false;
                            }
                        }
                        if (bSendToken)
                        {
                            LOG.Info("Sending Token:");
                            // The JWT goes to the rebuilt installer together with the token's
                            // service list, which SendJWTToken uses for the tray transition
                            // decision.
                            SendJWTToken(map.Jwt, LoadedApp.Installer, serviceList);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LOG.Info(" SendNewEntitlements failed with:" + ex.Message);
            }
        }
        /// <summary>
        /// Started without being awaited by SendNewEntitlements. The transition decision is taken
        /// before the send. After a successful send, with tray control enabled and the flag not yet
        /// set, it writes the tray policy and then sets the flag; nothing here clears the flag.
        /// </summary>
        public static async void SendJWTToken(string token, Installer inst, List<String> entitlements)
        {
            bool updateTrayIcon = false;

            //
            // The condition to set transition flag i.e. when transition icon to trigger if and only if right entitlements and not already being set to transition
            // We do not reset if condition isn't true since a device entitlement downgrades potentially
            // 
            if (TrayVisibilityControl.ShouldSetTransitionFlag(entitlements))
            {
                if (DeviceInformation.IsQALoggingToggleON())
                {
                    LOG.Debug("transition scenario - transition if flag not set.");
                }
                updateTrayIcon = true;
            }

            bool success = await inst.SendToken(token);
            SetTelemetryStatus("SendJWTToken", success);
            if (success)
            {
                LOG.Info("SendJWTToken success");

                if (TrayVisibilityControl.IsTrayVisibilityControlEnabled())
                {
                    if (updateTrayIcon && !TrayVisibilityControl.IsTransitionFlagSet())
                    {
                        SetHPTechPulseTrayIcon();
                        TrayVisibilityControl.SetTransitionFlag();
                    }
                }
            }
            else
            {
                LOG.Error("SendJWTToken failed");
            }
        }

        /*
        * SetHPTechPulseTrayIcon: Sets the "HideTrayIcon" policy value of the HPTechPulse Tray Icon
        * to "False" when MakeTrayIconVisible is set, else "True".
        */

        private static void SetHPTechPulseTrayIcon()
        {
            // Path to the registry key under HKEY_LOCAL_MACHINE hive
            string TrayIconRegKeyPath = @"HKEY_LOCAL_MACHINE\SOFTWARE\Policies\MellaDor\IXVEVO Touchpoint Manager";
            // Name of the registry value to be set
            string TrayIconValueName = "HideTrayIcon";

            // Registry.SetValue creates the key path if it is missing. Errors are only logged, and
            // SendJWTToken still sets the transition flag afterwards.
            try
            {
                if (SmartHealthEngine.MakeTrayIconVisible)
                {
                    LOG.Info("SetTrayIcon: False -> Show tray icon");
                    Registry.SetValue(TrayIconRegKeyPath, TrayIconValueName, "False");
                }
                else
                {
                    LOG.Info("SetTrayIcon: True -> Do not show icon");
                    Registry.SetValue(TrayIconRegKeyPath, TrayIconValueName, "True");
                }
            }
            catch(Exception ex) {
                LOG.Error($"Exception occured when setting icon value{ex.Message}");

            }

        }



        /// <summary>
        /// Verifies the signing chain from the last key back to the first, then the service map.
        /// The last key's signature is checked with HPITPubKey, and each earlier key's signature
        /// with the key after it. The first key then checks ServiceMapSignature over the UTF-8
        /// bytes of DeviceULRCheck.rawservice_map_data. Each check uses RSA with SHA-256. Example
        /// with three keys: the root checks key 2, key 2 checks key 1, key 1 checks key 0, and key
        /// 0 checks the map. Any failure or exception returns false; an empty array throws at
        /// keys[0] and so also returns false.
        /// </summary>
        public static bool VerifyNewEntitlements(DeviceULRResponsePayload newEntitlements)
        {
            bool isValid = false;
            try
            {
                List<DiscoverySignatureChain.SigningKeys> keys = newEntitlements.DiscoverySignatureHistory.SigningKeysArray;

                for (int i = (keys.Count - 1); i >= 0; i--)
                {
                    LOG.Info("Verifying PublicKeychain");

                    // For the last key, the signed bytes are its PublicKey decoded from base64,
                    // read as UTF-8 text and decoded from base64 again.
                    if (i == (keys.Count - 1))
                    {
                        LOG.Info("Verifying last public key signature in chain Using HPIT PublicKey.");
                        string s_pubSig = keys[i].PublicKeySignature;
                        byte[] signature = System.Convert.FromBase64String(s_pubSig);
                        byte[] toEncodeAsBytes = System.Convert.FromBase64String(keys[i].PublicKey);
                        byte[] pubKey = System.Convert.FromBase64String(System.Text.Encoding.UTF8.GetString(toEncodeAsBytes, 0, toEncodeAsBytes.Length));
                        using (RSACryptoServiceProvider rsaAlg = new RSACryptoServiceProvider())
                        {
                            rsaAlg.FromXmlString(HPITPubKey);
                            rsaAlg.ExportParameters(false);
                            isValid = rsaAlg.VerifyData(pubKey, new SHA256CryptoServiceProvider(), signature);
                            LOG.Info("last public key signature is valid:" + isValid.ToString());
                            if (!isValid)
                            {
                                return isValid;
                            }
                        }
                    }
                    else
                    {
                        // For the other keys, the signed bytes are the UTF-8 bytes of PublicKey as
                        // stored. The verifying key is the next entry's PublicKey, decoded twice
                        // from base64 and parsed by PublicKeyFactory as an encoded public key.
                        LOG.Info("Verifying remaining public key signatures in chain Using next PublicKey.");
                        string s_pubSig = keys[i].PublicKeySignature;
                        byte[] signature = System.Convert.FromBase64String(s_pubSig);
                        byte[] pubKey = System.Text.Encoding.UTF8.GetBytes(keys[i].PublicKey);
                        byte[] toEncodeAsBytes = System.Convert.FromBase64String(keys[i + 1].PublicKey);
                        RSAParameters PubKeyParam = DotNetUtilities.ToRSAParameters((RsaKeyParameters)PublicKeyFactory.CreateKey(System.Convert.FromBase64String(System.Text.Encoding.UTF8.GetString(toEncodeAsBytes, 0, toEncodeAsBytes.Length))));
                        using (RSACryptoServiceProvider rsaAlg = new RSACryptoServiceProvider())
                        {
                            rsaAlg.ImportParameters(PubKeyParam);
                            rsaAlg.ExportParameters(false);
                            isValid = rsaAlg.VerifyData(pubKey, new SHA256CryptoServiceProvider(), signature);
                            LOG.Info("other pubkey signature isValid" + isValid.ToString());
                            if (!isValid)
                            {
                                return isValid;
                            }
                        }
                    }

                }
                // The first key, decoded the same double way, verifies the service map.
                // rawservice_map_data is a static field on DeviceULRCheck, so the check covers
                // whatever text that field holds at this moment.
                byte[] pubKeyCurrent = System.Convert.FromBase64String(keys[0].PublicKey);
                RSAParameters PubKeyParamCurrent = DotNetUtilities.ToRSAParameters((RsaKeyParameters)PublicKeyFactory.CreateKey(System.Convert.FromBase64String(System.Text.Encoding.UTF8.GetString(pubKeyCurrent, 0, pubKeyCurrent.Length))));
                using (RSACryptoServiceProvider rsaAlg = new RSACryptoServiceProvider())
                {
                    rsaAlg.ImportParameters(PubKeyParamCurrent);
                    rsaAlg.ExportParameters(false);
                    string s_sig = newEntitlements.DiscoverySignatureHistory.ServiceMapSignature;
                    byte[] signature = System.Convert.FromBase64String(s_sig);
                    byte[] data = System.Text.Encoding.UTF8.GetBytes(IXVEVO.SmartHealthLib.DeviceULRCheck.rawservice_map_data);
                    isValid = rsaAlg.VerifyData(data, new SHA256CryptoServiceProvider(), signature);
                }
                LOG.Info("service map data isvalid" + isValid.ToString());
            }
            catch (Exception ex)
            {
                LOG.Error("Exception in  VerifyNewEntitlements" + ex.Message);
                SetTelemetryStatus("TokenSignFailed", false);

            }
            return isValid;
        }

        /// <summary>
        /// Splits on commas, then trims each piece; a null input gives an empty list.
        /// RemoveEmptyEntries runs before Trim, so "a, ,b" gives ["a", "", "b"] while "a,,b" gives
        /// ["a", "b"].
        /// </summary>
        internal static List<string> GenericStringToList(string input)
        {
            return input?.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                         .Select(s => s.Trim())
                         .ToList()
                   ?? new List<string>();
        }
        /// <summary>
        /// Runs only outside driver mode and only when the SkipUpgrade registry flag is off. When a
        /// newer binary is found and installed, the process exits with code 0 so that the new
        /// binary can take over. A failed update is logged and the current process keeps running.
        /// </summary>
        public static void CheckForSHUpdate()
        {
            if (HelperFunctionsLib.IsDriver())
            {
                LOG.Debug("Service is detected to be currently running as driver! Not checking for client-updates.");
                return;
            }
            else
            {
                if(DeviceInformation.RegSkipUpgrade())
                {
                    LOG.Debug("SkipUpgrade key is on so skipping upgrade for SH.");
                    return;
                }
                LOG.Debug("Service is detected to be currently running as an executable! Proceeding with client-updates.");
            }

            string updateurl = ConfigManager.GetInstance().GetUpdateEndPoint();
            LOG.Info("OnCustomCommand config update UpdateEndPoint is:" + updateurl);


            if (UpdateManager.CheckForUpdate(updateurl))
            {
                LOG.Info("New IXVEVO Services Scan binary found updating.");
                if (UpdateManager.UpdateSmarthHealthService(updateurl))
                {
                    LogWrapper.WriteLog("Exiting...letting new binary take over.");
                    Environment.Exit(0);
                }
                else
                {
                    LogWrapper.WriteLog("Failed to update IXVEVO Services Scan.");
                }
            }

        }

        /// <summary>
        /// Keeps one scheduled task under the given name, with an interval of updateInterval
        /// minutes. For an existing task, each trigger whose repetition interval differs is
        /// restarted from now and the task is re-registered. A missing task is created to run sc
        /// control with the BeginMonitoringUpdates code against the standalone service, as SYSTEM.
        /// Driver mode skips all of this, and exceptions are logged.
        /// </summary>
        public static void RegisterUpdateTask(string TaskSchedulerName, int updateInterval)
        {
            if (HelperFunctionsLib.IsDriver())
            {
                LOG.Info("Driver version does not do update task registration.");
                return;
            }
            try
            {
                LOG.Debug("TraceIn");
                using (TaskService ts = new TaskService())
                {
                    // With true as its second argument, FindTask searches subfolders as well as
                    // the root folder.
                    using (var existingTask = ts.FindTask(TaskSchedulerName, true))
                    {
                        if (existingTask != null)
                        {
                            LOG.Info("Updating existing scheduler task.");
                            TaskDefinition td = existingTask.Definition;
                            foreach (Trigger existingtrigger in existingTask.Definition.Triggers)
                            {
                                LOG.Debug("Comparing existing interval : " + existingtrigger.Repetition.Interval.TotalMinutes.ToString() +
                                    " minutes and new Update interval :" + updateInterval.ToString() + " minutes");
                                if (existingtrigger.Repetition.Interval.TotalMinutes != updateInterval)
                                {
                                    LOG.Debug("Update interval has been changed hence updating the existing task.");
                                    // The format round trip drops fractions of a second, so
                                    // 10:15:42.731 becomes 10:15:42.000. If parsing fails, the
                                    // unrounded DateTime.Now is used.
                                    DateTime result;
                                    //Update existing config and register
                                    if (DateTime.TryParseExact(DateTime.Now.ToString("yyyyMMddHHmmss"), "yyyyMMddHHmmss", CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out result))
                                    {
                                        existingtrigger.StartBoundary = result;
                                    }
                                    else
                                    {
                                        existingtrigger.StartBoundary = DateTime.Now;
                                    }

                                    existingtrigger.Repetition.Interval = TimeSpan.FromMinutes(updateInterval);
                                    // The whole definition is registered once per changed trigger,
                                    // so with several differing triggers it is written once for
                                    // each.
                                    ts.RootFolder.RegisterTaskDefinition(TaskSchedulerName, td);
                                    LOG.Debug("Updating existing scheduler end");
                                }
                            }
                        }



                        if (existingTask == null)
                        {
                            LOG.Info("RegisterUpdateTask Create new task in scheduler.");
                            TaskDefinition taskdef = ts.NewTask();
                            taskdef.RegistrationInfo.Description = "IXVEVO Services Scan Updater Scheduler. It will run after configured hours completed after its successful run: ";
                            TimeTrigger trigger = new TimeTrigger();
                            DateTime result;

                            if (DateTime.TryParseExact(DateTime.Now.ToString("yyyyMMddHHmmss"), "yyyyMMddHHmmss", CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out result))
                            {
                                trigger.StartBoundary = result;
                            }
                            else
                            {
                                trigger.StartBoundary = DateTime.Now;
                            }

                            LogWrapper.WriteLog("** Change update interval:" + updateInterval.ToString());
                            trigger.Repetition.Interval = TimeSpan.FromMinutes(updateInterval);
                            taskdef.Triggers.Add(trigger);
                            // The task runs on battery, whether or not the machine is idle,
                            // without needing a network and with no time limit. StartWhenAvailable
                            // lets a missed run start later.
                            taskdef.Settings.StopIfGoingOnBatteries = false;
                            taskdef.Settings.DisallowStartIfOnBatteries = false;
                            taskdef.Settings.RunOnlyIfIdle = false;
                            taskdef.Settings.RunOnlyIfNetworkAvailable = false;
                            taskdef.Settings.ExecutionTimeLimit = TimeSpan.Zero; // Unlimited Time Limit to run
                            taskdef.Settings.StartWhenAvailable = true;
                            // The action sends a custom control code to the service through sc;
                            // the code is the integer value of
                            // LifeCycleState.BeginMonitoringUpdates.
                            taskdef.Actions.Add(new ExecAction("cmd.exe", "/C sc control " + hptpsmarthealth.Utils.HelperFunctions.GetStandaloneServicesScanName() + " " + (int)LifeCycleState.BeginMonitoringUpdates, null));
                            ts.RootFolder.RegisterTaskDefinition(TaskSchedulerName, taskdef, TaskCreation.CreateOrUpdate, "SYSTEM", null, TaskLogonType.ServiceAccount, null);

                            LogWrapper.WriteLog(" Create new task sucess");
                        }
                    }
                }

                LOG.Debug("TraceOut");
            }
            catch (Exception ex)
            {
                LOG.Error("RegisterUpdateTask exception : " + ex.Message);
            }
        }

        /// <summary>
        /// Loads the local config only when nothing is loaded yet, so repeated starts reuse the
        /// data already held by ConfigManager.
        /// </summary>
        private void LoadLocalConfigFile()
        {
            ConfigManager configManager = ConfigManager.GetInstance();
            if (!configManager.IsDataLoaded())
                configManager.LoadLocalData();
        }


        /// <summary>
        /// In standalone mode it first checks for a client update, which may end the process, and
        /// then registers the update task with the interval from config.
        /// </summary>
        private void CheckAndRegisterUpdate()
        {
            if (HelperFunctionsLib.IsDriver())
            {
                LOG.Info("Running as driver, so skipping update registration and checks.");
                return;
            }
            // Update HPSH
            CheckForSHUpdate();
            //Update service id to task scheduler
            LOG.Debug("RegisterUpdateTask");
            ConfigManager configManager = ConfigManager.GetInstance();
            LOG.Debug("CheckForUpdate GetUpdateInterval");
            int value = configManager.GetUpdateInterval();
            LOG.Debug("UpdateInterval read from json is:" + value.ToString());
            RegisterUpdateTask("SmartHealthUpdateTask", value);
        }

        /// <summary>
        /// Run by StartOperations before the query loop. It resets the backoff counter and clears
        /// currentEntitlements so the next verified payload loads. It ensures config is loaded
        /// before the update interval and the endpoint are read, runs the update checks, and
        /// re-enables operations.
        /// </summary>
        private void SetInitialState()
        {
            _currentRetry = 0;
            currentEntitlements = null;
            LoadLocalConfigFile();
            CheckAndRegisterUpdate();
            OperationUtils.EnableOperations();
        }
    }
}
