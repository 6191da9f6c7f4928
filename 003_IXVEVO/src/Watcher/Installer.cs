/*
 * Downloads, verifies and runs an application installer described by the public properties, and
 * can also re-run an installer already on disk with a JWT. InstallApp is the main path. Under a
 * lock shared by all instances, it asks CheckForNewerVersionIfAllowed whether to fetch a new copy,
 * which compares a version header from DownloadURL with the local file or UpdateCheckTiming. Each
 * download is staged in a temporary folder and copied into place only if its signer matches
 * Publisher. The final file's signer is checked again before the arguments are built and handed to
 * RunProcessAsChild. SendToken skips downloading and only validates and runs the existing file,
 * and both paths record the child's exit code in LastRunExitCode and report steps to
 * SupportTelemetry.
 */
using IXVEVO.NetworkProxy.Http;
using IXVEVO.SmartHealth;
using IXVEVO.SmartHealth.Helpers;
using IXVEVO.SmartHealthSupportTelemetry;
using log4net;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace IXVEVO.Watcher
{
    /// <summary>
    /// Holds one app's install settings; instances placed in AdditionalDownloadsV2 only supply
    /// Name, DownloadURL, FileName, Folder and Publisher to InstallApp's extra-file loop.
    /// </summary>
    internal class Installer
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(Installer));

        // Mutex object to synchronize downloads and validations of the installer
        private static object mutex = new object();

        // Name of the app
        public string Name { get; set; }

        // URL to download the app from
        public string DownloadURL { get; set; }

        // Expected filename of the installer
        public string FileName { get; set; }

        // Folder where the installer is expected to be downloaded to
        public string Folder { get; set; }

        // Publisher to compare the installer's signature with
        public string Publisher { get; set; }

        // Command parameters to pass to the installer
        public string CommandParams { get; set; }

        // Param to hold jwt token value
        public string Token { get; set; }

        // Token server's public key
        public string ServerpubKey { get; set; }

        // If true, the installer will not modify the tray visibility
        public bool DoNotModifyTrayVisibility { get; set; }

        // If true, this app is a one-shot app
        // (only run once every week)
        public bool IsOneShot { get; set; }

        /// <summary>
        /// When true, GenerateParams appends TokenParam followed by Token to CommandParams; for
        /// tminstaller, InstallApp may later replace that result.
        /// </summary>
        public bool AddToken { get; set; }

        // If true, this app will not perform any checks for updates
        public bool DoNotCheckForUpdatesIfPresent { get; set; }

        /// <summary>
        /// Param name of jwt token for installer commands.
        /// </summary>
        public string TokenParam { get; set; } = "--jwebtoken";

        /// <summary>
        /// Val name of version header for launch pad
        /// </summary>
        public string VersionHeaderSuffix { get; set; } = "version";

        // Exit code from the last installer run, initialized to -1 
        public int LastRunExitCode { get; private set; } = -1;

        // Additional downloads (typically languages) to download with the executable
        public List<string> AdditionalDownloads { get; set; } = new List<string>();
        // Additional downloads as Installers
        public List<Installer> AdditionalDownloadsV2 { get; set; } = new List<Installer>();

        /// <summary>
        /// Validates an installer with venerable NativeMethods, getting the
        /// installer's publisher
        /// </summary>
        /// <param name="publisher">Output for trusted publisher</param>
        /// 
        /// <returns></returns>
        private bool ValidateFileSigAndGetPublisher(out string publisher)
        {
            // Checks the signature of Folder\FileName, the final install location; publisher
            // receives the signer name that callers compare with Publisher.
            return NativeMethods.ValidateSignedFile(Path.Combine(Folder, FileName), out publisher);
        }

        /// <summary>
        /// Same check for an arbitrary path, used on staged downloads before they are copied into
        /// place.
        /// </summary>
        private bool ValidateSpecifiedFileSigAndGetPublisher(string filePath,out string publisher)
        {
            return NativeMethods.ValidateSignedFile(filePath, out publisher);
        }
        /// <summary>
        /// Variant that checks another Installer's Folder and FileName instead of this one's.
        /// </summary>
        private bool ValidateFileSigAndGetPublisher(Installer installer, out string publisher)
        {
            return NativeMethods.ValidateSignedFile(Path.Combine(installer.Folder, installer.FileName), out publisher);
        }
        /// <summary>
        /// A case-sensitive substring test on FileName: 'setup.msi' counts as MSI, 'Setup.MSI' does
        /// not. The result selects msiexec in RunProcessAsChild, the token quoting in
        /// GenerateParams and the bare-name launch in InstallApp.
        /// </summary>
        private bool IsInstallerMsiBased()
        {
            bool isMsiInstaller = false;
            if (FileName.Contains(".msi"))
            {
                isMsiInstaller = true;
            }
            return isMsiInstaller;
        }

        // Hides token values from installer arguments before they are logged
        private static string RedactArguments(string arguments)
        {
            if (string.IsNullOrEmpty(arguments))
            {
                return arguments;
            }
            // Replaces the value after --jwebtoken, either a double-quoted string or one run of
            // non-space characters, with ***. The \s* also matches a value written straight after
            // the flag. Example: '/q --jwebtoken "a b" /x' becomes '/q --jwebtoken *** /x'. Only
            // the literal --jwebtoken flag is matched, whatever TokenParam holds.
            return Regex.Replace(arguments, "(--jwebtoken\\s*)(\"[^\"]*\"|\\S+)", "$1***");
        }

        /// <summary>
        /// Runs a process as a child process and returns the exit code when exited
        /// </summary>
        /// <param name="fileName">Installer FileName</param> 
        /// <param name="arguments">Installer Parameters</param>
        /// 
        /// <returns></returns>
        private bool RunProcessAsChild(string fileName, string arguments)
        {
            ProcessStartInfo startInfo = null;
            // EXE installers are started directly with fileName as the executable; MSI packages
            // are started through msiexec from the system directory.
            if (!IsInstallerMsiBased())
            {
                // Telemetry marks which installer kind was attempted before the process starts, so
                // the step is recorded even when the start then fails.
                SupportTelemetry.Instance.SetHPSSStepStatus("EXEInstaller", true);
                LOG.Debug("Running installer " + fileName );
                if (Toggles.IsQALoggingSet())
                {
                    LOG.Debug("FileName: " + fileName);
                    LOG.Debug("Arguments: "+ RedactArguments(arguments));
                    LOG.Debug ("WorkingDirectory: " + Folder);
                }
                startInfo = new ProcessStartInfo
                {
                    CreateNoWindow = false,
                    UseShellExecute = false,
                    FileName = fileName,
                    Arguments = arguments,
                    WindowStyle = ProcessWindowStyle.Hidden,
                    Verb = "runas",
                    WorkingDirectory = Folder
                };
            }
            else
            {
                LOG.Debug("Running installer " + fileName + " from " + Folder);
                // msiexec takes the package after /i, ahead of the caller's arguments: 'app.msi'
                // with '/qn' gives '/i app.msi /qn'. Folder is the working directory, so a bare
                // file name is taken relative to it.
                String actualMSIArg = "/i " + fileName + " " + arguments;
               
                LOG.Debug("Arguments " + RedactArguments(actualMSIArg));
                if (Toggles.IsQALoggingSet())
                {
                    LOG.Debug("FileName: " + fileName);
                    LOG.Debug("Arguments: " + RedactArguments(arguments));
                    LOG.Debug("WorkingDirectory: " + Folder);
                }
                
                SupportTelemetry.Instance.SetHPSSStepStatus("MSIInstaller",true);

                startInfo = new ProcessStartInfo
                {
                    CreateNoWindow = false,
                    UseShellExecute = false,
                    FileName = Path.Combine(Environment.SystemDirectory, "msiexec"),
                    Arguments = actualMSIArg,
                    WindowStyle = ProcessWindowStyle.Hidden,
                    Verb = "runas",
                    WorkingDirectory = Folder
                };
            }
            // Any failure to start or wait, such as a missing file, lands in the catch and returns
            // false with LastRunExitCode left unchanged.
            try
            {
                using (Process exeProcess = Process.Start(startInfo))
                {
                    // Blocks the calling thread with no timeout until the installer ends, so
                    // InstallApp and SendToken hold their lock for the whole run.
                    exeProcess.WaitForExit();
                    if (exeProcess.HasExited)
                    {
                        SupportTelemetry.Instance.SetHPSSStepStatus("ProcessExecution", true);
                        // Stored for both success and failure so callers can read the code after a
                        // false return; only 0 counts as success.
                        LastRunExitCode = exeProcess.ExitCode;
                        if (exeProcess.ExitCode == 0)
                        {
                            LOG.Info(String.Format("The installer has finished executing. Exit Code: {0}", exeProcess.ExitCode));
                            return true;
                        }
                        else
                        {
                            LOG.Error(String.Format("An error occured when running installation. Exit Code: {0}", exeProcess.ExitCode));
                            LOG.Debug("Please check Installer Logs for more details.");
                            return false;
                        }
                    }
                    else
                    {
                        LOG.Error("The installer has not finished executing.");
                        SupportTelemetry.Instance.SetHPSSStepStatus("ProcessExecution", false);
                        return false;
                    }
                }
            }
            catch (Exception e)
            {
                LOG.Error("Error occured during execution of " + fileName + " located at: " + Folder);
                LOG.Error("Exception " + e.Message + ". Error : " + e.StackTrace);
                SupportTelemetry.Instance.SetHPSSStepStatus("ProcessExecutionFailed", false);
                return false;
            }
            
        }

        /// <summary>
        /// Sends a GET and blocks on the result. Both the version check and the downloads use it.
        /// Backslashes become slashes before escaping, so 'host\dir\a b.exe' is requested as
        /// 'host/dir/a%20b.exe'. A non-success status is still returned and only logged. Null is
        /// returned only when the request throws, and callers must handle that.
        /// </summary>
        private static HttpResponseMessage cloudHeadRequest(String address, bool updateProxyInfo)
        {
            HttpResponseMessage webResponse = null;
            try
            {
                address = address.Replace("\\", "/");
                address = Uri.EscapeUriString(address);
                var client = new HttpProxyClient
                {
                    Timeout = TimeSpan.FromSeconds(150), // Increase timeout for large downloads
                    ComputerAuthProxiesEnabled = updateProxyInfo,
                    MinExponentialDelay = TimeSpan.FromMinutes(1),
                };
                webResponse = client.GetAsync(address).Result;
                LOG.Info(string.Format("Installer Download Status Code: {0}", webResponse.StatusCode));
                return webResponse;
            }
            catch (WebException we)
            {
                LOG.Error("Web Exception when trying to download installer. Details: " + we.Message);
            }
            catch (Exception e)
            {
                LOG.Error("Exception when trying to download installer. Details: " + e.Message);
            }
            return webResponse;
        }

        /// <summary>
        /// Returns the response body stream, or null on failure. A null response makes the Content
        /// access throw, and the catch turns that into null. Callers dispose the returned stream
        /// with using.
        /// </summary>
        private static async Task<Stream> DownloadInstaller(String address, bool updateProxyInfo = false)
        {
            try
            {
                var webResponse = cloudHeadRequest(address, updateProxyInfo);
                return webResponse.Content.ReadAsStreamAsync().Result;
            }
            catch (Exception e)
            {
                LOG.Error("Exception when trying to download installer. Details: " + e.Message);
            }
            return null;
        }
        // Save an installer to specified path
        private static void SaveInstaller(Stream s, string folder, string filename)
            // path is in the form of folder\\file
        {
            // Creates the folder tree if needed. File.Create then replaces any existing file of
            // the same name, so a staged copy left from an earlier run is overwritten. A null
            // stream makes CopyTo throw, and InstallApp's outer catch turns that into false.
            if (!Directory.Exists(folder))
            {
                Directory.CreateDirectory(folder);
            }
            using (FileStream fileStream = File.Create(Path.Combine(folder, filename)))
            {
                s.CopyTo(fileStream);
            }
        }

        // check for newer version if allowed
        public bool CheckForNewerVersionIfAllowed(string InstallerPath, out Version newVersion)
        {
            // Starts as true, so a missing local file, a null response or any exception in the
            // check all mean "download". In those cases newVersion stays 0.0.
            bool checkForNewerVersion = true;
            UpdateCheckTiming hpccUpdateTimer = new UpdateCheckTiming(Name);
            newVersion = new Version();
            if ( File.Exists(InstallerPath))
            {
                Version currentVersion = new Version();
                // One-shot apps are rate-limited by UpdateCheckTiming: before its next allowed
                // time, nothing is checked and false is returned. After that time, the current
                // version is read through UpdateCheckTiming instead of from the file. A malformed
                // stored value throws outside the try below.
                if (IsOneShot)
                {
                    // we will only check if allowed
                    if ( !hpccUpdateTimer.NextTimeHasPassed())
                    {
                        LOG.Info(" Not time to check for updates yet. Can check after:" + hpccUpdateTimer.ReadNextTimeAllowed().ToString());
                        return false;
                    }
                    // if behind time, get current version from registry
                    currentVersion = new Version(hpccUpdateTimer.GetCurrentVersionFromRegistry());
                }
                else
                {
                    bool isInstallerMsiBased = IsInstallerMsiBased();
                    // An MSI has no file version, so it keeps 0.0 and any version on the server
                    // counts as newer.
                    if (!isInstallerMsiBased)
                    {
                        // Outside the try, so an EXE without a parseable FileVersion throws out of
                        // this method, and InstallApp then returns false.
                        currentVersion = new Version(System.Diagnostics.FileVersionInfo.GetVersionInfo(InstallerPath).FileVersion);
                    }
                }
                try
                {
                    LOG.Debug("Checking to see if there's an update for " + FileName);
                    using (var webResponse = cloudHeadRequest(DownloadURL, updateProxyInfo: false))
                    {
                        // we have a good installer, check if one is available on S3 bucket
                        // if we have an exception, we will just download the file
                        if (webResponse != null)
                        {
                            // The remote version comes from the response header formed from
                            // x-amz-meta- plus VersionHeaderSuffix, by default
                            // 'x-amz-meta-version'. An absent header yields a null value list
                            // whose lookup throws, and a malformed version also throws; the catch
                            // then forces a download.
                            var fullHeader = "x-amz-meta-" + VersionHeaderSuffix;
                            Version remoteVersion = new Version(webResponse.Headers.SingleOrDefault(header => header.Key == fullHeader).Value.FirstOrDefault());
                            LOG.Info("Current Version is :" + currentVersion.ToString());
                            LOG.Info("Remote version is :" + remoteVersion.ToString());
                            // Strictly greater wins: remote 2.1.0 against current 2.0.5 gives
                            // true. Equal versions give false and leave newVersion at 0.0.
                            checkForNewerVersion = remoteVersion.CompareTo(currentVersion) > 0;
                            LOG.Info(" *** CheckForNewerVersionIfAllowed value is " + checkForNewerVersion.ToString());
                            if (checkForNewerVersion)
                            {
                                LOG.Info(" A new installer version was found. New version is :" + remoteVersion.ToString());
                                newVersion = remoteVersion;
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    LOG.Error("VerifyLatestVersionBeforeDownload exception. Endpoint may not have version set:" + e.Message);
                    checkForNewerVersion = true;
                }

            }
            return checkForNewerVersion;
        }

        /// <summary>
        /// Check if the installer is valid and present
        /// </summary>
        /// 
        /// <returns></returns>
        public bool InstallerIsValidAndPresent()
        {
            // Both conditions are needed: a failed check, or a valid signature from another
            // signer, gives false. The publisher comparison is ordinal and case-sensitive.
            string publisher = string.Empty;
            return ValidateFileSigAndGetPublisher(out publisher) && publisher == Publisher;
        }

        /// <summary>
        /// generate the params and returns it
        /// </summary>
        public string GenerateParams()
        {
            // For MSI packages the token is wrapped in double quotes; for EXEs it is appended as
            // is. A null CommandParams simply yields a string starting with a space.
            string param = CommandParams;

            if (AddToken)
            {
                if (IsInstallerMsiBased())
                {
                    param = param + " " + TokenParam + "\"" + Token + "\"";
                }
                else
                {
                    param = param + " " + TokenParam + Token;
                }
            }

            return param;
        }

        /// <summary>
        /// Installs an app if it's current version is out of date
        /// </summary>
        /// 
        /// <returns></returns>
        public bool InstallApp()
        {
            try
            {
                // Built before the lock; the tminstaller branch below may rebuild it from
                // CommandParams.
                string param = GenerateParams();
                string filePath = Path.Combine(Folder, FileName);
                Directory.CreateDirectory(Folder);
                bool isTM = (Name == "tminstaller");
                // The lock object is static, so every Installer, SendToken included, runs
                // downloads, validation and the installer itself one at a time.
                lock (mutex)
                {
                    string publisher;
                    bool doNotCheckForUpdates = false;
                    // With this flag set, an existing file signed by Publisher is used as is. A
                    // missing file or a different signer falls through to the normal version
                    // check.
                    if (DoNotCheckForUpdatesIfPresent)
                    {
                        // if file does not exist, download new installer
                        // if file exists, or just downloaded, validate it
                        if (File.Exists(filePath))
                        {
                            ValidateFileSigAndGetPublisher(out publisher);
                            if (Publisher != publisher)
                            {
                                LOG.Error("The existing installer is not secure, downloading new copy");
                                doNotCheckForUpdates = false;

                            }
                            else
                            {
                                doNotCheckForUpdates = true;
                            }
                        }
                        else
                        {
                            // if file is missing, download it
                            doNotCheckForUpdates = false;
                        }
                    }
                    
                    Version newFileVersion = new Version();
                    if (!doNotCheckForUpdates)
                    {
                        // On true, the main file is downloaded and copied over filePath only if
                        // its signer matches. A mismatch only logs here and leaves the old file
                        // for the final check below.
                        if (CheckForNewerVersionIfAllowed(filePath, out newFileVersion))
                        {
                            using (Stream s = DownloadInstaller(DownloadURL).Result)
                            {
                                if (s == null)
                                {
                                    LOG.Error("Failed to download contents from " + DownloadURL);
                                }
                                // Staging folder under the common application data folder: the
                                // download is verified there, so filePath is only overwritten by a
                                // file signed by Publisher.
                                string tempPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "IXVEVO", "IXVEVO TechPulse SmartHealth", "FileDownload").ToString();
                                SaveInstaller(s, tempPath, FileName);
                                ValidateSpecifiedFileSigAndGetPublisher(Path.Combine(tempPath, FileName), out publisher);
                                // Ensure publisher is valid
                                if (Publisher != publisher)
                                {
                                    LOG.Error("The downloaded installer is not secure");
                                }
                                else
                                {
                                    // Overwrites the existing installer, then removes the staged
                                    // copy; a failed delete only warns.
                                    File.Copy(Path.Combine(tempPath, FileName), filePath, true);
                                    try
                                    {
                                        File.Delete(Path.Combine(tempPath, FileName));
                                    }
                                    catch(Exception e)
                                    {
                                        LOG.Warn("Warning, unable to delete temp file. Exception:" + e.Message);
                                    }
                                    // Stores newFileVersion and the next allowed check time. When
                                    // the local file was missing or the check threw,
                                    // newFileVersion is still 0.0, and that is the value stored.
                                    var hpccUpdateTimer = new UpdateCheckTiming(Name);
                                    // if we are at today or past due for a check, update version in registry
                                    hpccUpdateTimer.SetCurrentVersion(newFileVersion.ToString());
                                    hpccUpdateTimer.WriteNextAllowedTime();
                                }
                            }
                            // Download additional files if any
                            if (AdditionalDownloadsV2 != null && AdditionalDownloadsV2.Count > 0)
                            {
                                foreach (Installer additionalInstaller in AdditionalDownloadsV2)
                                {
                                    using (Stream s = DownloadInstaller(additionalInstaller.DownloadURL).Result)
                                    {
                                        if (s == null)
                                        {
                                            LOG.Error("Failed to download contents from " + additionalInstaller.DownloadURL);
                                        }
                                        // Save the download to a staging folder, then copy it to its Folder\\FileName once its signature is verified
                                        string downloadPath = Path.Combine(SmartHealthLib.Constants.SmartHealthTempPath, "FileDownload");
                                        string downloadedFile = Path.Combine(downloadPath, additionalInstaller.FileName);
                                        SaveInstaller(s, downloadPath, additionalInstaller.FileName);
                                        string filePublisher;
                                        ValidateSpecifiedFileSigAndGetPublisher(downloadedFile, out filePublisher);
                                        // Each extra file is checked against its own Publisher and
                                        // copied into its own Folder. The first mismatch returns
                                        // false before the main installer runs, and files already
                                        // copied stay in place.
                                        if (additionalInstaller.Publisher != filePublisher)
                                        {
                                            LOG.Error("The additional download " + additionalInstaller.Name + " is not secure");
                                            return false;
                                        }
                                        Directory.CreateDirectory(additionalInstaller.Folder);
                                        File.Copy(downloadedFile, Path.Combine(additionalInstaller.Folder, additionalInstaller.FileName), true);
                                    }
                                }
                            }
                            else if(AdditionalDownloads != null)
                            {
                                // Download additional files if any
                                foreach (string url in AdditionalDownloads)
                                {
                                    using (Stream s = DownloadInstaller(url).Result)
                                    {
                                        if (s == null)
                                        {
                                            LOG.Error("Failed to download contents from " + url);
                                        }
                                        // Save the download to a staging folder, then move it to Folder\\FileName once its signature is verified
                                        string additionalFileName = url.Split('/').Last();
                                        // additionalFileName is the last '/' segment of the URL,
                                        // so '.../lang/fr.dll' is staged as fr.dll and later
                                        // copied into this installer's Folder.
                                        string downloadPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "IXVEVO", "IXVEVO TechPulse SmartHealth", "FileDownload").ToString();
                                        string downloadedFile = Path.Combine(downloadPath, additionalFileName);
                                        SaveInstaller(s, downloadPath, additionalFileName);
                                        string filePublisher;
                                        ValidateSpecifiedFileSigAndGetPublisher(downloadedFile, out filePublisher);
                                        // Files from the URL list must be signed by this
                                        // installer's own Publisher; a mismatch deletes the staged
                                        // file and returns false.
                                        if (Publisher != filePublisher)
                                        {
                                            LOG.Error("The additional download " + additionalFileName + " is not secure");
                                            try
                                            {
                                                File.Delete(downloadedFile);
                                            }
                                            catch (Exception e)
                                            {
                                                LOG.Warn("Warning, unable to delete temp file. Exception:" + e.Message);
                                            }
                                            return false;
                                        }
                                        File.Copy(downloadedFile, Path.Combine(Folder, additionalFileName), true);
                                        try
                                        {
                                            File.Delete(downloadedFile);
                                        }
                                        catch (Exception e)
                                        {
                                            LOG.Warn("Warning, unable to delete temp file. Exception:" + e.Message);
                                        }
                                    }
                                }
                            }
                        }
                    }
                    // Validate signature
                    ValidateFileSigAndGetPublisher(out publisher);
                    // This check runs on every path, whether a download happened, was rejected or
                    // was skipped. As a result, only a file at filePath signed by Publisher is
                    // ever run.
                    if (Publisher != publisher)
                    {
                        LOG.Error("The downloaded installer is not secure");
                        return false;

                    }

                    // For tminstaller, a non-null Token replaces the GenerateParams result with
                    // CommandParams plus ' --jwebtoken ' and the token. The ' --hidetray' flag is
                    // then removed or added according to DoNotModifyTrayVisibility. Only its first
                    // occurrence is removed, so '/s --hidetray' becomes '/s'.
                    if (Name == "tminstaller")
                    {
                        if (Token != null)
                        {
                            param = CommandParams + " --jwebtoken " + Token;
                            LOG.Info("Adding --jwebtoken as arg");

                        }
                        string hideTray = " --hidetray";
                        if (DoNotModifyTrayVisibility)
                        {
                            LOG.Debug("Using existing tray visibility settings");
                            if (param.Contains(hideTray))
                            {
                                int index = param.IndexOf(hideTray);
                                param = index < 0
                                    ? param
                                    : param.Remove(index, hideTray.Length);
                            }
                        }
                        else
                        {
                            LOG.Debug("Hiding Tray");
                            if (!param.Contains(hideTray))
                            {
                                param += hideTray;
                            }
                        }
                    }

                    // Update-only runs also receive the server public key as --serverpubkey; a
                    // null key adds nothing.
                    if (this.CommandParams.Contains("--update-tm-only") && this.ServerpubKey != null)
                    {
                        param = param + " "+ "--serverpubkey "+ ServerpubKey;
                    }

                    LOG.Debug(filePath + " was verified succesfully");
                    // Reset so that -1 after this call means the installer produced no exit code
                    // in this run.
                    LastRunExitCode = -1;
                    // MSI packages are passed by bare name because RunProcessAsChild starts
                    // msiexec with Folder as working directory; EXEs get the full path.
                    if (IsInstallerMsiBased())
                    {
                       LOG.Debug("Running MSI installer " + filePath );
                       return RunProcessAsChild(FileName, param); 
                    }
                    return RunProcessAsChild(filePath, param);
                }
            }
            catch (Exception e)
            {
                // Any exception from the version check, download, copy or argument building ends
                // here as false, logged with its InnerException before the message.
                LOG.Error(String.Format("Exception: {0}: {1}", e.InnerException, e.Message));
                return false;
            }
        }

        /// <summary>
        /// Process the token and send to silent installer.
        /// </summary>
        public async Task<bool> SendToken( string token)
        {
            LOG.Debug("*** Sending token to the TAInstaller process ");

            try
            {
                string param = null;
                string filePath = Path.Combine(Folder, FileName);
                LOG.Debug("*** Directory created");
                // Uses the same static lock as InstallApp, so it waits for any download or install
                // in progress. Only the file already at Folder\FileName is validated and run;
                // nothing is downloaded.
                lock (mutex)
                {
                   
                        LOG.Debug("*** mutex");
                        string publisher;
                        bool TASigned = ValidateFileSigAndGetPublisher(out publisher);
                        // The signature result goes to telemetry before the publisher comparison,
                        // so an unsigned file still records a false step.
                        SupportTelemetry.Instance.SetHPSSStepStatus("TAInstallerSigned", TASigned);
                        LOG.Debug("** Publisher : "+ Publisher);
                        LOG.Debug("** publisher : " + publisher);
                        // Ensure publisher is valid
                        if (Publisher == publisher)
                        {
                            if (token != null)
                            {
                                // The token argument stands alone: CommandParams, TokenParam and
                                // the Token property are not used here. Logs written by
                                // RunProcessAsChild show the value as ***.
                                param = " --jwebtoken " + token;
                            }
                            else
                            {
                                //Log error case token is not found.
                                LOG.Error("Token not found..");
                                return false;
                            }
                            LOG.Debug(filePath + " was verified succesfully");
                            SupportTelemetry.Instance.SetHPSSStepStatus("ValidPublisher", true);
                            return RunProcessAsChild(filePath, param);

                        }
                        else
                        {
                            LOG.Error("The downloaded installer is not secure");
                            SupportTelemetry.Instance.SetHPSSStepStatus("ValidPublisher", false);
                            return false;
                        }
                }
            }
            catch (Exception e)
            {
                LOG.Error("Send token exp" + e.Message);
                SupportTelemetry.Instance.SetHPSSStepStatus("SendJWTTokenException", false);
                return false;
            }
        }
    }
}
