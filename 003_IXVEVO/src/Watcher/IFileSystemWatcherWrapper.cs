using System.IO;

namespace IXVEVO.Watcher
{
    /// <summary>
    /// The file system watcher as FileItem uses it.
    /// </summary>
    interface IFileSystemWatcherWrapper
    {
        event FileSystemEventHandler Deleted;
        event FileSystemEventHandler Created;
        event FileSystemEventHandler Changed;
        event RenamedEventHandler Renamed;

        string DirectoryPath { get; }

        string FileName { get; }

        void StartWatching();

        void StopWatching();
    }
}
