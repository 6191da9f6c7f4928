/*
 * Tracks whether one file is present and signed by an expected publisher, and reports changes in
 * that state to the owning WatchedApp. StartMonitoring runs a first full check, stores the result
 * in ComplianceStatus and starts the wrapped watcher. The delete, change, rename and create
 * handlers then rerun the check and call ItemIsCompliant or ItemIsNonCompliant. Most of them
 * report only when the status moves between Compliant and NonCompliant. StopMonitoring resets the
 * status to NotMonitoring and stops the watcher. ClientApp must be assigned before
 * StartMonitoring, since a failing first check calls it at once.
 */
using IXVEVO.SmartHealth;
using log4net;
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Security.Cryptography.X509Certificates;
using System.Threading;

namespace IXVEVO.Watcher
{
    class FileItem : MonitoredItem
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(FileItem));
        public ITEM_TYPE Type;

        /// <summary>  The client app to which the file item belongs to.  </summary>
        public WatchedApp ClientApp { get; set; }

        /// <summary>
        /// Holds NotMonitoring before StartMonitoring and after StopMonitoring, and Compliant or
        /// NonCompliant in between. The handlers compare a new check result against it to decide
        /// whether there is a change to report.
        /// </summary>
        private MonitoredItemStatus ComplianceStatus { get; set; }
        private readonly IFileSystemWatcherWrapper Watcher;

        public string DirectoryPath;
        public string FileName;
        public string Publisher;

        /// <summary>  Representation of the file.  </summary>
        private string FullPath {  get { return Path.Combine(DirectoryPath, FileName); } }

        private bool exit = false;

        public FileItem(IFileSystemWatcherWrapper fileSystemWatcher, string publisher)
        {
            // Contruct a file with the given information
            this.Watcher = fileSystemWatcher;

            // Register handlers for Watcher notifications
            this.Watcher.Deleted += OnDeleted;
            // These handlers are attached to the wrapper's events before any StartWatching call.
            // The wrapper hands its current handler list to the inner watcher when watching
            // starts, so handlers added later would receive nothing.
            this.Watcher.Changed += OnChanged;
            this.Watcher.Renamed += OnRenamed;
            this.Watcher.Created += OnCreated;

            // Directory and file name come from the watcher's path and filter, so FullPath names
            // the same file the watcher is filtered on.
            DirectoryPath = fileSystemWatcher.DirectoryPath;
            FileName = fileSystemWatcher.FileName;
            Publisher = publisher;
            ComplianceStatus = MonitoredItemStatus.NotMonitoring;
            Type = ITEM_TYPE.FILE_ITEM;
        }

        public ITEM_TYPE GetItemType()
        {
            return Type;
        }

        /// <summary>
        /// Return the compliance status of this file
        /// </summary>
        /// <returns>Currenlty calculated status</returns>
        public bool IsItemCompliant()
        {
            try
            {
                // A missing directory, file name or expected publisher fails the check before the
                // disk is touched.
                foreach (string requiredValue in new[] { this.DirectoryPath, this.FileName, this.Publisher })
                {
                    if (string.IsNullOrEmpty(requiredValue))
                    {
                        return false;
                    }
                }

                if (!IsFilePresent())
                {
                    LOG.Error("File not present or is missing.");
                    return false;
                }

                string publisher;
                if(!ValidateAndGetPublisher(out publisher))
                {
                    LOG.Error("File failed signature verification.");
                    return false;
                }

                // An exact, case-sensitive match against the publisher returned by the signature
                // check.
                if (Publisher != publisher)
                {
                    LOG.Error("File publisher is not the expected value");
                    return false;
                }

                return true;
            }
            catch(Exception e)
            {
                // An exception anywhere in the check counts as non-compliant and is logged only at
                // debug level.
                LOG.Debug(e.Message);
                return false;
            }
        }

        /// <summary>
        /// Simple file exists check
        /// </summary>
        /// <returns>true if file exists, false otherwise</returns>
        public bool IsFilePresent()
        {
            return File.Exists(FullPath);
        }

        public void StartMonitoring()
        {
            if (IsItemCompliant())
            {
                this.ComplianceStatus = MonitoredItemStatus.Compliant;
                LOG.Debug($"Begin monitoring file present at {FullPath}");
                Watcher.StartWatching();
            }
            else
            {
                this.ComplianceStatus = MonitoredItemStatus.NonCompliant;
                // The file is watched as well, so its later creation or repair is reported.
                Watcher.StartWatching();
                // A failed first check is reported as UNKNOWN_INCIDENT with the file name,
                // whichever test failed.
                ClientApp.ItemIsNonCompliant(new Incident(INCIDENT_TYPE.UNKNOWN_INCIDENT, FileName));
            }
        }

        public void StopMonitoring()
        {
            this.ComplianceStatus = MonitoredItemStatus.NotMonitoring;
            Watcher.StopWatching();
        }

        private void OnDeleted(object source, FileSystemEventArgs e)
        {
            // Unlike the other handlers, this one ignores the previous status. Each delete event
            // with a failing check sends another FILE_MISSING report, even when the item is
            // already NonCompliant.
            if (!IsItemCompliant())
            {
                this.ComplianceStatus = MonitoredItemStatus.NonCompliant;
                ClientApp.ItemIsNonCompliant(new Incident(INCIDENT_TYPE.FILE_MISSING, e.Name));
            }
        }

        private void OnRenamed(object source, RenamedEventArgs e)
        {
            // Only transitions are reported: a rename that breaks a Compliant file, or one that
            // repairs a NonCompliant file. Under NotMonitoring, or when the result matches the
            // current status, nothing happens. The incident carries the old name.
            if(this.ComplianceStatus == MonitoredItemStatus.Compliant && !IsItemCompliant())
            {
                this.ComplianceStatus = MonitoredItemStatus.NonCompliant;
                ClientApp.ItemIsNonCompliant(new Incident(INCIDENT_TYPE.FILE_CHANGED, e.OldName));
                LOG.Debug($"{e.OldFullPath} has been renamed and Compliace Status is set to: {this.ComplianceStatus.ToString()}");
            }
            // If it was broken and is now compliant...
            else if (this.ComplianceStatus == MonitoredItemStatus.NonCompliant && IsItemCompliant())
            {
                this.ComplianceStatus = MonitoredItemStatus.Compliant;
                ClientApp.ItemIsCompliant(new Incident(INCIDENT_TYPE.FILE_CHANGED, e.OldName));
            }
        }

        void WaitForFileCreation()
        {
            // Polls up to five times, one second apart, so a create handler can block for about
            // five seconds. It returns either way, and a file that is still missing simply fails
            // the check that follows.
            for (int iterationIndex = 0; iterationIndex < 5; iterationIndex++)
            {
                if (File.Exists(FullPath))
                {
                    return;
                }
                Thread.Sleep(1000);
            }
        }

        private void OnCreated(object source, FileSystemEventArgs e)
        {

            WaitForFileCreation();

            // A create event on a NonCompliant item that still fails is only logged. Any status
            // other than Compliant, including NotMonitoring, becomes Compliant when the check
            // passes.
            if (this.ComplianceStatus == MonitoredItemStatus.NonCompliant && !IsItemCompliant())
            {
                LOG.Debug(e.Name + " has been created but is not compliant");
            }
            else if (this.ComplianceStatus != MonitoredItemStatus.Compliant && IsItemCompliant())
            {
                this.ComplianceStatus = MonitoredItemStatus.Compliant;
                ClientApp.ItemIsCompliant(new Incident(INCIDENT_TYPE.FILE_CREATED, e.Name));
            }
        }

        private void OnChanged(object source, FileSystemEventArgs e)
        {
            // If is was working and broke, report ...
            if (this.ComplianceStatus == MonitoredItemStatus.Compliant && !IsItemCompliant())
            {
                this.ComplianceStatus = MonitoredItemStatus.NonCompliant;
                ClientApp.ItemIsNonCompliant(new Incident(INCIDENT_TYPE.FILE_CHANGED, e.Name));
            }
            // If it was broken and is now compliant...
            else if (this.ComplianceStatus == MonitoredItemStatus.NonCompliant && IsItemCompliant())
            {
                this.ComplianceStatus = MonitoredItemStatus.Compliant;
                ClientApp.ItemIsCompliant(new Incident(INCIDENT_TYPE.FILE_CHANGED, e.Name));
            }
        }

        public bool ValidateAndGetPublisher(out string publisher)
        {
            // The returned flag and the publisher output feed IsItemCompliant, which compares that
            // publisher with the expected Publisher.
            return IXVEVO.SmartHealth.Helpers.NativeMethods.ValidateSignedFile(FullPath, out publisher, true, string.Empty);
        }
    }
}
