/*
 * Acts as the entry point for an executable that works both as a command-line installer and
 * consent setter and as a Windows service host. Main first stops and deletes an older service if
 * one exists. It then parses the arguments with the CommandLine library and, on success, applies
 * any requested consents before running the requested action. Parsing failures and thrown
 * exceptions are turned into Windows error codes that Main returns as the process exit code. The
 * static `_Options` field is set in RunOptions before RunConsentOptions and RunActionOptions read
 * it, so those two must not run before it.
 */
using System;
using System.Diagnostics;
using Microsoft.Win32;
using System.IO;
using System.ServiceProcess;
using System.Timers;
using System.Configuration.Install;
using Timer = System.Timers.Timer;
using System.Reflection;
using CommandLine;
using System.Collections.Generic;
using System.Windows.Forms;
using log4net;
using IXVEVO.SmartHealth.Consent;
using hptpsmarthealth.Utils;
using hptpsmarthealth;
using IXVEVO.SmartHealthLib;
using IXVEVO.SmartHealthLib.Consent;
using IXVEVO.SmartHealthLib.Utils;
using IXVEVO.SmartHealth.CustomExceptions;
using System.Linq;

namespace daltador
{
    /// <summary>
    /// Builds fixed paths under the machine-wide CommonApplicationData folder, so every user and
    /// the service resolve the same directories.
    /// </summary>
    class Globals
    {
        public static string GetLoggingDirectory()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"IXVEVO\StreamLog\IXVEVO Services Scan");
        }

        public static string GetDataDirectory()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"IXVEVO\IXVEVO TechPulse SmartHealth");
        }

        /// <summary>
        /// Combines the executing assembly's version with the CLR version, for the banner that
        /// LogStartupInfo writes.
        /// </summary>
        public static string GetStartupInfo()
        {
            return string.Format("Starting hptpsmarthealth {0} running on CLR {1}",
                Assembly.GetExecutingAssembly().GetName().Version, Environment.Version.ToString());
        }
    }

    static class SmartHealthMain
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(SmartHealthMain));
        /// <summary>
        /// Holds the parsed options once RunOptions stores them; it stays null if parsing fails.
        /// </summary>
        private static Options _Options = null;
        /// <summary>
        /// Kept so the interactive Start path can log the raw arguments after it sets up its own
        /// logging.
        /// </summary>
        private static string[] passedInArgs = null;
        private const uint LOAD_LIBRARY_SEARCH_SYSTEM32 = 0x00000800;

        /// <summary>
        /// DefaultDllImportSearchPaths makes kernel32 itself resolve from System32 for this import.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("kernel32", CharSet = System.Runtime.InteropServices.CharSet.Auto, SetLastError = true)]
        [System.Runtime.InteropServices.DefaultDllImportSearchPaths(System.Runtime.InteropServices.DllImportSearchPath.System32)]
        static extern bool SetDefaultDllDirectories(uint directoryFlags);

        /// <summary>
        /// Failure to create the log directory is only reported and does not stop the caller.
        /// log4net is then configured from an embedded XML resource, whose name must match the
        /// embedded file exactly.
        /// </summary>
        internal static void InitInstallerLogging()
        {

            try
            {
                Directory.CreateDirectory(Globals.GetLoggingDirectory());
            }
            catch
            {
                HelperFunctions.LogAndPrint(LOG, "Cannot create directory for logging, but not blocking operation.", "Info");
            }

            using (var stream = typeof(SmartHealthServiceInstaller).Assembly.
                            GetManifestResourceStream("daltador.Resources.log4net_installer_debug.xml"))
            {
                log4net.Config.XmlConfigurator.Configure(stream);
            }
        }

        public static void LogStartupInfo()
        {
            LOG.Info("------------------------------");
            LOG.Info(Globals.GetStartupInfo());
        }
        /// <summary>
        /// The static constructor runs before Main's body, so the System32-only DLL search order
        /// covers every library loaded later in the process.
        /// </summary>
        static SmartHealthMain()
        {
            SetDefaultDllDirectories(LOAD_LIBRARY_SEARCH_SYSTEM32);
        }

        [STAThread]
        public static int Main(string[] args)
        {
            try
            {
                // Every failure here is swallowed, so an absent, stopped or undeletable service
                // never blocks the requested action. The service is removed by running `sc delete`
                // through the system directory's cmd.exe.
                try
                {
                    var pBrokerTSService = ServiceController.GetServices().FirstOrDefault(s => s.ServiceName == "IXVEVO TechPulse Core");
                    if (pBrokerTSService != null)
                    {
                        try
                        {
                            pBrokerTSService.Stop();
                        }
                        catch
                        {

                        }
                        HelperFunctions.ExecuteProcess(Path.Combine(Environment.SystemDirectory, "cmd.exe"), "/C sc delete \"IXVEVO TechPulse Core\"");
                    }
                }
                catch
                {
                }
                // Installer logging is configured from the embedded resource only when arguments
                // are present.
                if (args.Length != 0)
                {
                    InitInstallerLogging();
                    LogStartupInfo();
                }
                LOG.Debug(args);
                passedInArgs = args;
                // Option names and enum values are matched without regard to case, so "-A Install"
                // and "-a install" parse the same way. A null HelpWriter stops the library from
                // printing its own help, leaving the text to HandleErrors.
                var psr = new Parser(with =>
                {
                    with.CaseInsensitiveEnumValues = true;
                    with.CaseSensitive = false;
                    with.HelpWriter = null;
                });
                // A successful parse goes to RunOptions, which returns 0. A failed parse goes to
                // HandleErrors, which returns 0 for help or version requests and otherwise throws
                // an ArgumentException that the catch below maps to 87.
                var result = psr.ParseArguments<Options>(args)
                                .MapResult(
                                           opts => RunOptions(opts),
                                            errs => HandleErrors(errs));
                LOG.Debug(string.Format("Program exit result: {0}", result));
                return result;
            }
            catch (Exception e)
            {
                // ArgumentException gives 87. The listed install, consent, uninstall and
                // persistence exceptions give 1603 and are logged as Info. Any other exception
                // also gives 1603 but is logged as Error, so only the log shows whether the
                // failure was expected.
                if (e is ArgumentException)
                {
                    LOG.Debug("Argument exception, please check your input. msg: " + e.Message);
                    return (int)SystemErrorCodes.ERROR_INVALID_PARAMETER;
                }
                if (e is RequirementsNotMetException || e is InstallationException || e is SetConsentException
                    || e is UninstallException || e is SureRunPersistenceEnabledException)
                {
                    HelperFunctions.LogAndPrint(LOG, e.Message, "Info");
                    return (int)SystemErrorCodes.ERROR_INSTALL_FAILURE;
                }
                else
                {
                    HelperFunctions.LogAndPrint(LOG, "Error: " + e.Message, "Error");
                    return (int)SystemErrorCodes.ERROR_INSTALL_FAILURE;
                }
            }
        }

        /// <summary>
        /// Consents are applied before the action runs, so an install sees the new consent state.
        /// Exceptions from either step reach Main's catch.
        /// </summary>
        private static int RunOptions(Options Opt)
        {
            _Options = Opt;
            RunConsentOptions();
            RunActionOptions();
            return (int)SystemErrorCodes.ERROR_SUCCESS;
        }

        /// <summary>
        /// The loop stops at the first error that is not a help or version request and throws, so
        /// later errors are never printed. For example, an unknown option prints the usage text and
        /// throws with that error's tag, and Main then returns 87.
        /// </summary>
        private static int HandleErrors(IEnumerable<Error> errors)
        {
            foreach (var error in errors)
            {
                if (error is HelpRequestedError)
                {
                    Console.WriteLine("For more detailed information and other options please see the whitepaper on http://www.vendor.example/smart-support in the Resources section.");
                }
                else if (error is VersionRequestedError)
                {
                    var Info = typeof(SmartHealthMain).Assembly.GetName();
                    Console.WriteLine(string.Format("Running hptpsmarthealth version {0}.", Info.Version));
                }
                else
                {
                    Console.WriteLine("Thank you for downloading this service. This application can only be installed through command prompt.");
                    Console.WriteLine("In order to install Smart Support, please run the following from command prompt with admin privileges:");
                    Console.WriteLine(HelperFunctions.GetServicesScanExeName() + " -a install -c allowSupport");
                    Console.WriteLine("For more detailed information and other options please see the whitepaper on http://www.vendor.example/smart-support in the Resources section.");
                    throw new ArgumentException(string.Format("Invalid Arguments {0}", error.Tag));
                }
            }
            return (int)SystemErrorCodes.ERROR_SUCCESS;
        }

        /// <summary>
        /// Does nothing unless at least one consent was given. The managed argument is true when
        /// the state is NotSet or IsManaged, and false for any other value.
        /// </summary>
        private static void RunConsentOptions()
        {
            if (_Options.Consent.Any())
            {
                List<ConsentFlagEnum> consentsToSet = new List<ConsentFlagEnum>();
                foreach (ConsentFlagEnum consentParameter in _Options.Consent)
                {
                    LOG.Debug(String.Format("Consent for {0} specified.", consentParameter));
                    consentsToSet.Add(consentParameter);
                }

                if (_Options.ManagedState != Options.ManagedEnum.NotSet)
                {
                    ConsentManager.SetConsent(consentsToSet, _Options.ManagedState == Options.ManagedEnum.IsManaged);
                }
                else
                {
                    ConsentManager.SetConsent(consentsToSet, true);
                }
            }
        }
        /// <summary>
        /// An action value not matched by any branch falls through without doing anything.
        /// </summary>
        private static void RunActionOptions()
        {
            if (_Options.Action == Options.ActionFlagEnum.Install)
            {
                InstallSH();
            }
            else if (_Options.Action == Options.ActionFlagEnum.Uninstall)
            {
                UninstallSH();
            }
            else if (_Options.Action == Options.ActionFlagEnum.Start)
            {
                // A non-interactive session means the process was started as a service, so it
                // hosts the service instead of showing UI.
                if (!Environment.UserInteractive)
                {
                    StartSHService();
                }
                else
                {
                    InitInstallerLogging();
                    LogStartupInfo();
                    LOG.Debug(passedInArgs);
                    ConsentDialog form = new ConsentDialog();
                    DialogResult dialogResult = form.ShowDialog();
                    form.Close();
                    form.Dispose();

                    // Only an OK result proceeds. The AllowSupport consent is recorded as
                    // unmanaged before the service is installed. Any other result exits with no
                    // changes.
                    if (dialogResult == DialogResult.OK)
                    {
                        ConsentManager.SetConsent(new List<ConsentFlagEnum>(){ ConsentFlagEnum.AllowSupport }, false);
                        SmartHealthServiceInstaller.InstallSmarthHealthService();

                        //show dialog message
                        string message = Properties.ResourceStrings.RunInteractiveInstallMessage;
                        string title = Properties.ResourceStrings.RunInteractiveConfirmDialogHeader;
                        MessageBox.Show(message, title, MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                }
            }
            else if (_Options.Action == Options.ActionFlagEnum.WaitForOOBE)
            {
                // Operations are marked as disabled for imaging or OOBE before the install, so the
                // install runs with that status already recorded.
                OperationUtils.DisableOperations(OperationUtils.OperationStatus.IMAGING_OR_OOBE_IN_PROGRESS);
                InstallSH();
            }
        }

        private static void InstallSH()
        {
            SmartHealthServiceInstaller.InstallSmarthHealthService();
        }

        private static void UninstallSH()
        {
            SmartHealthServiceInstaller.UnInstallSmarthHealthService();
        }

        /// <summary>
        /// The do/while(false) lets each check break out and skip ServiceBase.Run, which blocks
        /// until the service stops. Exceptions are only logged, so Main still returns 0 after a
        /// failed start.
        /// </summary>
        private static void StartSHService()
        {
            try
            {
                ServiceBase[] ServicesToRun;
                ServicesToRun = new ServiceBase[]
                                  {
                                      new daltador()
                                  };
                do
                {
                    ((daltador)ServicesToRun[0]).InitializeLog();
                    // Exits when the device is a driver build but the target platform could not be
                    // determined.
                    if (HelperFunctionsLib.IsDriver() && Constants.SmartHealthTargetPlatform == IXVEVO.SmartHealthLib.Enums.SupportedPlatformTypes.Undefined)
                    {
                        LOG.Debug("Invalid HWID detected on device, exiting start function");
                        LOG.Debug("------------Stopping service------------");
                        break;
                    }
                    if (DeviceInformation.CheckIfDNCHIsEnabled())
                    {
                        LOG.Debug(" Do-not-call-home (DNCH) feature has been enabled on this device, exiting start function");
                        LOG.Debug("------------Stopping service------------");
                        break;
                    }

                    if (DeviceInformation.CheckIfRegionIsDisallowed())
                    {
                        LOG.Debug("Region disallowed, exiting start function");
                        LOG.Debug("------------Stopping service------------");
                        break;
                    }
                    // A disable policy value of 1 blocks the start only while the threshold BIOS
                    // key status is false.
                    if (!DeviceInformation.GetThresholdBiosKeyStatus() && DeviceInformation.CheckDisablePolicy() == 1)
                    {
                        LOG.Debug("Services scan set to not run, exiting.");
                        LOG.Debug("------------Stopping service------------");
                        break;
                    }
                    ((daltador)ServicesToRun[0]).LogStartupInfo();
                    ServiceBase.Run(ServicesToRun);
                } while (false);
            }
            catch (Exception e)
            {
                HelperFunctions.LogAndPrint(LOG, "Error occured while trying to start the service: " + e.Message, "Error");
            }
        }

        /// <summary>
        /// These values are Windows system and installer error codes that Main returns as the
        /// process exit code.
        /// </summary>
        private enum SystemErrorCodes
        {
            ERROR_SUCCESS = 0,
            ERROR_INVALID_PARAMETER = 87,
            ERROR_INSTALL_FAILURE = 1603,
            ERROR_INSTALL_SUSPEND = 1604
        }
    }
}
