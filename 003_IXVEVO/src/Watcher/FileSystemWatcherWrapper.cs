/*
 * Wraps a FileSystemWatcher behind IFileSystemWatcherWrapper. The watched directory comes from the
 * watcher's Path and the file name from its Filter, both read once at construction. Once
 * StartWatching runs, the watcher's delete, create, change and rename events reach the subscribers
 * of this wrapper's own events.
 */
using IXVEVO.SmartHealth;
using log4net;
using System;
using System.IO;
using static System.IO.FileSystemWatcher;

namespace IXVEVO.Watcher
{
    /// <summary>
    /// Exposes FileSystemWatcher as an interface
    /// </summary>
    class FileSystemWatcherWrapper : IFileSystemWatcherWrapper
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(FileSystemWatcherWrapper));
        public FileSystemWatcher watcher;
        public event FileSystemEventHandler Deleted;
        public event FileSystemEventHandler Created;
        public event FileSystemEventHandler Changed;
        public event RenamedEventHandler Renamed;

        public FileSystemWatcherWrapper(FileSystemWatcher watcher)
        {
            this.watcher = watcher;
            DirectoryPath = watcher.Path;
            FileName = watcher.Filter;
        }

        public bool EnableRaisingEvents
        {
            set { watcher.EnableRaisingEvents = value; }
            get { return watcher.EnableRaisingEvents; }
        }

        public string DirectoryPath { get; }

        public string FileName { get; }

        public void StartWatching()
        {
            try
            {
                // Each += adds the handlers subscribed to this wrapper at this moment, so
                // subscribers must be in place first. Calling StartWatching twice without
                // StopWatching attaches them twice and doubles every notification.
                watcher.Deleted += Deleted;
                watcher.Changed += Changed;
                watcher.Created += Created;
                watcher.Renamed += Renamed;

                // Events fire for name, attribute, last-write, creation-time and security changes;
                // size and directory-name changes are not watched.
                watcher.NotifyFilter = (NotifyFilters.FileName | NotifyFilters.Attributes | NotifyFilters.LastWrite | NotifyFilters.CreationTime | NotifyFilters.Security);

                EnableRaisingEvents = true;
            }
            catch (Exception ex)
            {
                LOG.Error(string.Format("StartWatchingError:{0}", ex));
            }
        }

        public void StopWatching()
        {
            try
            {
                // Removes the same handler lists that StartWatching added, provided the wrapper's
                // subscribers have not changed in between.
                watcher.Deleted -= Deleted;
                watcher.Changed -= Changed;
                watcher.Created -= Created;
                watcher.Renamed -= Renamed;
                EnableRaisingEvents = false;
            }
            catch (Exception ex)
            {
                LOG.Debug(string.Format("StopWatchingError:{0}", ex));
            }
        }
    }
}
