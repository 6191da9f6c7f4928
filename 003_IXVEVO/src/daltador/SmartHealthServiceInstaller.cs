/*
 * Installs and uninstalls a Windows service that runs a copy of the current executable under
 * LocalSystem with delayed automatic start. InstallSmarthHealthService first checks the device. It
 * pauses SureRunHelper monitoring when that service runs, stops any existing service, and copies
 * the running assembly and a notice file into a folder under Program Files. It then registers the
 * service through a TransactedInstaller or, if the service already existed, rewrites its display
 * name and description with sc, and starts it. UnInstallSmarthHealthService refuses while
 * SureRunHelper has a connected named pipe; otherwise it unregisters and stops the service and
 * deletes its folders, registry subtree and update scheduled task.
 */
using log4net;
using Microsoft.Win32;
using IXVEVO.SmartHealth;
using IXVEVO.SmartHealth.CustomExceptions;
using IXVEVO.SmartHealth.NamedPipes;
using daltador.Properties;
using System;
using System.IO;
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration.Install;
using System.Diagnostics;
using System.Reflection;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;
using IXVEVO.SmartHealthLib;
using hptpsmarthealth.Utils;

namespace daltador
{
    [RunInstaller(true)]
    class SmartHealthServiceInstaller
    {
        /// <summary>
        /// Used both when registering a new service and when renaming an existing one through sc
        /// config, so both install paths end with the same display name.
        /// </summary>
        internal const string DISPLAY_NAME = "HP Services Scan";
        /// <summary>
        /// Passed to ServiceInstaller on a fresh install and to sc description on a reinstall,
        /// where it is wrapped in double quotes on the command line.
        /// </summary>
        internal const string DESCRIPTION = "HP Services Scan checks for entitlement on each hardware device to determine HP Service entitlements and downloads applicable software automatically to enable the service.";

        /// <summary>
        /// File name written beside the copied executable, filled from the embedded
        /// daltador.Resources.NOTICE.txt resource.
        /// </summary>
        internal const string NOTICE_NAME = "notice.txt";

        static readonly ILog LOG = LogManager.GetLogger(typeof(SmartHealthServiceInstaller));

        /// <summary>
        /// Upper bound for WaitForStatus both when stopping and when starting the service;
        /// exceeding it raises System.ServiceProcess.TimeoutException.
        /// </summary>
        static readonly TimeSpan serviceDelay = TimeSpan.FromSeconds(30);
        #region Methods

        /// <summary>
        /// Either returns true or throws RequirementsNotMetException, which
        /// InstallSmarthHealthService wraps into an InstallException. The manufacturer is read only
        /// for the message; the decision comes from IsHPDevice.
        /// </summary>
        static bool IsValidDevice()
        {
            var os = Environment.OSVersion;
            var manufacturer = DeviceInformation.GetManufacturer();
            if (!DeviceInformation.IsHPDevice())
                throw new RequirementsNotMetException($"HP Services Scan app is only compatible with HP devices, got manufacturer = {manufacturer}");
            var windowsVersion = os.Version.Major;
            // Only the major version counts, so 10.0 passes, while 6.3 fails with the value 6 in
            // the message.
            if (os.Version.Major < 10)
                throw new RequirementsNotMetException($"HP Services Scan app needs windows version 10 and above, got version = {windowsVersion}");

            LOG.Debug("Device is valid for HP Services Scan installation.");
            return true;
        }

        /// <summary>
        /// Matches on GetServiceScanServiceName, which follows the running process name: daltador
        /// when the process is hptpsmarthealth, hpsvcsscan otherwise.
        /// </summary>
        static bool SHServiceIsPresent()
        {
            return ServiceController.GetServices().FirstOrDefault(s => s.ServiceName == HelperFunctions.GetServiceScanServiceName()) != null;
        }

        static bool StopSHServiceIfRunning()
        {
            // check to see if the service is there
            // if its there, stop it
            // if its not there return false
            var sc = ServiceController.GetServices().FirstOrDefault(s => s.ServiceName == HelperFunctions.GetStandaloneServicesScanName());
            // Looks up the fixed standalone name daltador. Returns true whenever that service
            // exists, even if CanStop is false or the stop times out, since a timeout is only
            // logged; the installer reads true as "reinstall" rather than "fresh install".
            if (sc != null)
            {
                if (sc.CanStop)
                {
                    HelperFunctions.LogAndPrint(LOG, $"Stopping existing HP Services Scan (SmartHealth) service");
                    sc.Stop();
                    try
                    {
                        sc.WaitForStatus(ServiceControllerStatus.Stopped, serviceDelay);
                        HelperFunctions.LogAndPrint(LOG, $"Succesfully able to stop HP Services Scan (SmartHealth) service");
                    }
                    catch (System.ServiceProcess.TimeoutException te)
                    {
                        HelperFunctions.LogAndPrint(LOG, $"Service failed to stop HP Services Scan (SmartHealth) within specified delay.",LogLvl:"Error");
                    }
                }
                return true;
            }
            else
                return false;
        }

        /// <summary>
        /// Makes up to three attempts, each waiting two seconds first, then copies the running
        /// assembly over hptpsmarthealth.exe in installPath, creating the folder if needed. Tracing
        /// copyAttempts from 3: the first and second failures drop it to 2 and 1 with a logged
        /// retry, and the third failure reaches 0 and throws InstallationException.
        /// </summary>
        static void CopyToInstallLocation(string installPath)
        {
            bool copySucceeded = false;
            int copyAttempts = 3;

            // retry file copy in loop incase any antivirus is still having lock on exe from previous version of service
            while (copySucceeded == false)
            {
                LOG.Info("Copying binary with copyAttempts :" + copyAttempts.ToString());
                try
                {
                    Thread.Sleep(2000);
                    var sourceExePath = Assembly.GetExecutingAssembly().Location;
                    if (!Directory.Exists(installPath))
                    {
                        Directory.CreateDirectory(installPath);
                    }

                    // new exe will always be named smarthealth
                    var serviceExePath = Path.Combine(installPath, HelperFunctions.GetStandaloneServicesScanExeName());
                    LOG.Debug($"Copying {sourceExePath} to {serviceExePath}");                    
                    File.Copy(sourceExePath, serviceExePath, overwrite: true);
                    // A failure while writing the notice file is logged and swallowed, so it
                    // neither triggers a retry nor fails the install.
                    try
                    {
                        // The resource name must match the embedded file exactly; if
                        // GetManifestResourceStream returns null, the StreamReader constructor
                        // throws and the catch below logs it.
                        using (Stream stream = typeof(SmartHealthServiceInstaller).Assembly.GetManifestResourceStream("daltador.Resources.NOTICE.txt"))
                        {
                            using (StreamReader reader = new StreamReader(stream))
                            {
                                File.WriteAllText(Path.Combine(installPath, NOTICE_NAME), reader.ReadToEnd());
                                LOG.Info("Notice file created");
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        LOG.Error("Warning, could not create NOTICE.txt file.");
                        LOG.Error(ex);
                    }

                    copySucceeded = true;
                }
                // retry catches
                catch (Exception copyex)
                {
                    copySucceeded = false;
                    copyAttempts--;
                    if (copyAttempts <= 0)
                    {
                        throw new InstallationException($"Failed to copy installation files after several attempts, got exception: {copyex.Message}");
                    }
                    else
                    {
                        LOG.Error($"copying operation exception: {copyex.Message}" + "Retrying copyAttempts :" + copyAttempts.ToString());
                    }
                }

            }
        }

        // install service
        static void InstallService(string exePath, TransactedInstaller ti)
        {
            // Always set this flag smarthealth specific
            string p = string.Format("/assemblypath={0}", exePath);
            // /assemblypath tells ServiceInstaller which executable the service runs; here it is
            // the copied file in the install folder, not the running assembly.
            var args = new List<string> { p };
            InstallContext ctx = new InstallContext("", args.ToArray());
            // Despite this flag, the install log will not be at Console.out, it will be in a file
            ctx.Parameters.Add("LogToConsole", "False");

            ti.Context = ctx;

            LOG.Info("Installing");
            // TransactedInstaller runs Install on each added installer and rolls them back if one
            // throws; the empty Hashtable carries the saved state between those steps.
            ti.Install(new Hashtable());
           
            // The data directory is created only after registration succeeds;
            // DeleteServiceMetadata removes it again on uninstall.
            Directory.CreateDirectory(Globals.GetDataDirectory());          
        }

        /// <summary>
        /// A start that does not reach Running within 30 seconds, and an InvalidOperationException
        /// from Start, are both turned into InstallException.
        /// </summary>
        static void StartSHService()
        {
            ServiceController sc = new ServiceController(HelperFunctions.GetStandaloneServicesScanName());
            LOG.Info("Starting " + HelperFunctions.GetStandaloneServicesScanName() + " service");
            HelperFunctions.LogAndPrint(LOG, "Attempting to start " + HelperFunctions.GetStandaloneServicesScanName(), LogLvl:"Info");
            try
            {
                sc.Start();
                sc.WaitForStatus(ServiceControllerStatus.Running, serviceDelay);
            }
            catch (System.ServiceProcess.TimeoutException toex)
            {
                throw new System.Configuration.Install.InstallException("Timeout exception when trying to start the new service");
            }
            catch (InvalidOperationException ioex)
            {
                throw new System.Configuration.Install.InstallException("Error while trying to start the service: " + ioex.Message);
            }
        }


        /// <summary>
        /// Order matters: the old service is stopped before the copy so its executable is no longer
        /// in use when overwritten, and SureRunHelper monitoring is suspended before any change and
        /// resumed in finally, even when a step throws.
        /// </summary>
        public static void InstallSmarthHealthService()
        {
            LOG.Debug($"TraceIn");
            LOG.Info("Starting service install");
            SureRunHelper surerunhelper = null;
            try
            {
                if (!IsValidDevice())
                {
                    return;
                }

                // When running as the services-scan exe, the method returns here without
                // installing or starting the standalone service.
                if (HelperFunctions.GetServicesScanExeName().Equals("hpsvcsscan.exe"))
                {
                    LOG.Info("Driver version has to be installed through INF");
                    return;
                }

                // surerunhelper stays null unless the SureRunHelper service reports running, and
                // every later SureRunHelper step checks for null.
                if (SureRunHelper.GetSureRunServiceStatus() == SureRunHelper.SureRunServiceStatus.ServiceRunning)
                {
                    LOG.Info("HP Surerun service detected");
                    surerunhelper = new SureRunHelper();                
                }

                // Delayed automatic start and LocalSystem apply only on a fresh install, since the
                // reinstall path changes just the display name and description.
                ServiceInstaller serviceInstaller = new ServiceInstaller
                {
                    DelayedAutoStart = true,
                    Description = DESCRIPTION,
                    DisplayName = DISPLAY_NAME,
                    ServiceName = HelperFunctions.GetStandaloneServicesScanName(),
                    StartType = ServiceStartMode.Automatic
                };

                // Particular to smarthealth  - a standalone
                ServiceProcessInstaller spi = new ServiceProcessInstaller
                {
                    Account = ServiceAccount.LocalSystem
                };

                // now make a TI
                TransactedInstaller ti = new TransactedInstaller();
                ti.Installers.Add(serviceInstaller);
                ti.Installers.Add(spi);

                // Before installing HP EA, suspend SureRun
                if(surerunhelper != null)
                {
                    LOG.Info($"Signaling SureRun to resume monitoring");
                    // The result is only logged; installation continues whether or not the suspend
                    // signal was accepted.
                    bool result = surerunhelper.SignalSureRunToSuspendMonitoring();
                    LOG.Info($"SureRun signal result to suspend monitoring:{result}");
                }

                //Stop old SH service
                var bServiceExisting = StopSHServiceIfRunning();

                // copy the core binary to the location, irrespective of whether service is present or not
                // as it could be a new service without the binary
                var serviceInstaller1Dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "HP", "HP TechPulse SmartHealth");
                // Runs before the branch below, so an existing service also gets the new
                // executable.
                CopyToInstallLocation(serviceInstaller1Dir);                

                // Our executable ref - ie the lightweight service our installer is designed for
                if(!bServiceExisting)
                {
                    InstallService(Path.Combine(serviceInstaller1Dir, HelperFunctions.GetStandaloneServicesScanExeName()), ti);
                }
                else
                {
                    // sc needs the space after displayname=, and the quotes keep the multiword
                    // name as one argument. ExecuteProcess runs cmd.exe from the system directory
                    // and swallows its own exceptions, so a failed sc call does not reach the
                    // catch below.
                    String arg = @"/C sc config """ + HelperFunctions.GetStandaloneServicesScanName() + @""" displayname= """ + DISPLAY_NAME + @"""";
                    HelperFunctions.ExecuteProcess(Path.Combine(Environment.SystemDirectory, "cmd.exe"), arg);

                    arg = @"/C sc description """ + HelperFunctions.GetStandaloneServicesScanName() + @""" """ + DESCRIPTION + @"""";
                    HelperFunctions.ExecuteProcess(Path.Combine(Environment.SystemDirectory, "cmd.exe"), arg);

                    // delete old service
                    HelperFunctions.ExecuteProcess(Path.Combine(Environment.SystemDirectory, "cmd.exe"), @"/C sc delete ""HP TechPulse Core""");
                }

                HelperFunctions.LogAndPrint(LOG, "Installation of " + HelperFunctions.GetStandaloneServicesScanName() + " was successful", LogLvl:"Info");

                // start the SH service
                StartSHService();
                HelperFunctions.LogAndPrint(LOG, HelperFunctions.GetStandaloneServicesScanName() + " is now running on your device", LogLvl:"Info");
            }
            catch (Exception ex)
            {
                // InnerException is interpolated as text, so a wrapped error reads as the inner
                // exception's ToString followed by the message; with no inner exception the string
                // starts with " while installing".
                var error = $"{ex.InnerException} while installing the service : " + ex.Message;
                HelperFunctions.LogAndPrint(LOG, error, LogLvl: "Error");
                throw new System.Configuration.Install.InstallException(error);
            }
            finally
            {                
                // enable SureRun monitoring
                if (surerunhelper != null)
                {
                    LOG.Info($"Signaling SureRun to resume monitoring");
                    // Resume is signalled after success and failure alike, but only when a helper
                    // was created above.
                    bool result = surerunhelper.SignalSureRunToResumeMonitoring();
                    LOG.Info($"SureRun signal result to resume monitoring:{result}");
                }
            }
        }

        /// <summary>
        /// Deletes the install folder and the data directory recursively, then the registry subtree
        /// and the update scheduled task. Directory errors propagate to
        /// UnInstallSmarthHealthService, which wraps them in UninstallException.
        /// </summary>
        static void DeleteServiceMetadata(string installLocation)
        {
            if (Directory.Exists(installLocation))
            {
                Directory.Delete(installLocation, recursive: true);
            }

            // Also wipe our data directory
            var datadir = Globals.GetDataDirectory();
            if (Directory.Exists(datadir))
            {
                Directory.Delete(datadir, recursive: true);
            }
            
            // DeleteSubKeyTree throws ArgumentException when the key is absent, so a missing key
            // is logged and skipped.
            try
            {
                // Delete the HP_SH registry tree extending to the HP_SMARTHEALTH key
                Registry.LocalMachine.DeleteSubKeyTree(Constants.SHSoftwareHKLMSubKey);
            }
            catch (ArgumentException ae)
            {
                LOG.Error("Warning, could not remove HP Services Scan registry key");
            }

            // Delete the SmartHealth update scheduled task

            LOG.Debug("Removing update scheduled task");
            // The scheduled task is deleted only if FindTask finds it, so an absent task is not an
            // error.
            using (var folder = new Microsoft.Win32.TaskScheduler.TaskService())
            {
                using (var task = folder.FindTask("SmartHealthUpdateTask", true))
                {
                    if (task != null)
                    {
                        folder.RootFolder.DeleteTask("SmartHealthUpdateTask", true);
                    }
                }
            }
        }

        /// <summary>
        /// Refuses only when the SureRunHelper service runs and its named pipe is connected. That
        /// case throws SureRunPersistenceEnabledException, which the first catch rethrows unchanged
        /// so callers can tell it apart; every other failure becomes UninstallException.
        /// </summary>
        public static void UnInstallSmarthHealthService()
        {
            try
            {
                /// SureRun check
                /// 1. If SureRun is managing persistence, throw exception

                SureRunHelper surerunhelper = null;
                if (SureRunHelper.GetSureRunServiceStatus() == SureRunHelper.SureRunServiceStatus.ServiceRunning)
                {
                    LOG.Info("Surerun service detected, checking if persistence is enabled");
                    surerunhelper = new SureRunHelper();
                    surerunhelper.GetSureRunDetailedMonitoringStatus();

                    //SureRun persistence is enable only if named pipe flag is up                  
                    if (surerunhelper.IsNamedPipeConnected())
                    {
                        LOG.Info("Surerun named pipe available, means there should be persistence from surerun.");
                        var monitoringState = surerunhelper.GetSureRunDetailedMonitoringStatus();
                        LOG.Info($"Monitoring status:{monitoringState}");

                        throw new SureRunPersistenceEnabledException("Surerun monitoring enabled for HP Services Scan. HP Services Scan cannot be uninstalled.");
                    }

                    LOG.Info("Surerun present, but persistence of HP Services Scan does not appear to be enabled. Continuing with uninstall");
                }

                HelperFunctions.LogAndPrint(LOG, "Attempting to uninstall HP Services Scan", "Info");                

                ServiceInstaller serviceInstaller1 = new ServiceInstaller();
                InstallContext Context1 = new InstallContext();
                Context1.Parameters.Add("LogToConsole", "False");
                serviceInstaller1.Context = Context1;
                // Unregistering uses the process-dependent name from GetServiceScanServiceName,
                // while the stop below uses the fixed name daltador.
                serviceInstaller1.ServiceName = HelperFunctions.GetServiceScanServiceName();
                
                try
                {
                    // A Win32Exception here becomes UninstallException and skips the stop, the
                    // wait and the directory cleanup.
                    serviceInstaller1.Uninstall(null);
                }
                catch (Win32Exception win32ex)
                {
                    throw new UninstallException($"Error while uninstalling service:{win32ex.Message}");
                }

                // explicit stop, as sometime the old service while being uninstalled, forgets to sstop itself.. a hase exit situation
                StopSHServiceIfRunning();                

                // sleep, this delay works as there could be some delay in service cleaning up the file/folder locks
                Thread.Sleep(2000);

                // Now delete entire install location
                try
                {
                    // Same Program Files path that InstallSmarthHealthService copies into.
                    var serviceInstaller1Dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "HP", "HP TechPulse SmartHealth");
                    DeleteServiceMetadata(serviceInstaller1Dir);
                }
                catch (Exception exe)
                {
                    throw new UninstallException($"Error while removing directories/files/scheduledTask : {exe.Message}");
                }
                HelperFunctions.LogAndPrint(LOG, "Uninstall of HP Services Scan successful", LogLvl:"Info");
            }
            catch (SureRunPersistenceEnabledException ex)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new UninstallException($"Uninstall HP Services Scan failed due to exception: {ex.Message}");
            }
        }
        #endregion
    }
}
