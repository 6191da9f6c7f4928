using IXVEVO.NetworkProxy.Http;
using IXVEVO.SmartHealthLib;
using IXVEVO.SmartHealthLib.Http;
using IXVEVO.SmartHealthLib.Utils;
using IXVEVO.Watcher;
using log4net;
using System;
using System.IO;
using System.Linq;
using System.Reflection;

namespace IXVEVO.SmartHealth
{
    /// <summary>
    /// Updates of the service's own binary and of the agent installer (TAI). The update endpoint
    /// serves the binary with its version in the "x-amz-meta-version" header, as the installers'
    /// download locations do; a download replaces nothing until its signature checks out.
    /// </summary>
    internal static class UpdateManager
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(UpdateManager));
        private const string VersionHeader = "x-amz-meta-version";

        /// <summary>
        /// True when the endpoint offers a newer version than the one running.
        /// </summary>
        public static bool CheckForUpdate(string updateUrl)
        {
            try
            {
                using (var response = new HttpProxyClient().GetAsync(updateUrl).Result)
                {
                    Version remoteVersion = new Version(response.Headers.GetValues(VersionHeader).First());
                    LOG.Info($"Current version: {Constants.SmartHealthCurrentVersion}, remote version: {remoteVersion}");
                    return remoteVersion.CompareTo(Constants.SmartHealthCurrentVersion) > 0;
                }
            }
            catch (Exception e)
            {
                LOG.Error("Unable to check for update: " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Downloads the new binary and, once its signature is one of ours, puts it in place of
        /// the running one (a running image can be renamed, not overwritten).
        /// </summary>
        public static bool UpdateSmarthHealthService(string updateUrl)
        {
            try
            {
                string exePath = Assembly.GetExecutingAssembly().Location;
                string downloaded = Download(updateUrl, "UpdateManager", Path.GetFileName(exePath));
                if (!SignatureManager.VerifyStrongFileSignature(new FileInfo(downloaded), ConfigManager.GetInstance().ManifestObject.Configuration.ContentHashes))
                {
                    LOG.Error("The downloaded update is not signed by a known certificate");
                    File.Delete(downloaded);
                    return false;
                }
                string oldPath = exePath + ".old";
                File.Delete(oldPath);
                File.Move(exePath, oldPath);
                File.Copy(downloaded, exePath);
                File.Delete(downloaded);
                return true;
            }
            catch (Exception e)
            {
                LOG.Error("Unable to update: " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Fetches the agent installer when forced or when a newer one is offered, and keeps it
        /// only if it is signed by the expected publisher.
        /// </summary>
        public static void CheckForTAIUpdate(string fileName, string folder, string downloadURL, string publisher, bool forceDownload)
        {
            try
            {
                var installer = new Installer { Name = Constants.TMInstallerName, FileName = fileName, Folder = folder, DownloadURL = downloadURL, Publisher = publisher };
                if (!forceDownload && !installer.CheckForNewerVersionIfAllowed(Path.Combine(folder, fileName), out Version newVersion))
                {
                    LOG.Info("Agent installer is current");
                    return;
                }
                string downloaded = Download(downloadURL, "TAInstaller", fileName);
                if (!SignatureManager.VerifyFileSignature(downloaded, publisher))
                {
                    LOG.Error("The downloaded agent installer is not secure");
                    File.Delete(downloaded);
                    return;
                }
                Directory.CreateDirectory(folder);
                File.Copy(downloaded, Path.Combine(folder, fileName), true);
                File.Delete(downloaded);
                LOG.Info("Agent installer updated");
            }
            catch (Exception e)
            {
                LOG.Error("Unable to update the agent installer: " + e.Message);
            }
        }

        private static string Download(string url, string callerMRUIdentity, string fileName)
        {
            Directory.CreateDirectory(Constants.SmartHealthTempPath);
            string path = Path.Combine(Constants.SmartHealthTempPath, fileName);
            using (Stream s = DownloadHelper.DownloadFile(url, callerMRUIdentity))
            using (FileStream file = File.Create(path))
            {
                s.CopyTo(file);
            }
            return path;
        }
    }
}
