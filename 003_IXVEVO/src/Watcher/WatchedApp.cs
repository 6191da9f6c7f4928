namespace IXVEVO.Watcher
{
    /// <summary>
    /// An app of the manifest that the watcher keeps installed. Its members come with the watcher
    /// (part 3); the configuration manifest only lists these.
    /// </summary>
    internal class WatchedApp
    {
    }
}
