using log4net;
using System.Collections.Generic;
using System.Threading;

namespace IXVEVO.Watcher
{
    /// <summary>
    /// Keeps the entitled apps installed: holds the apps the last discovery response entitled,
    /// with its token, and persists them until told to quit.
    /// </summary>
    internal static class WatcherEngine
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(WatcherEngine));

        /// <summary>
        /// Set when the token entitles FLIP but the device lacks the threshold key; the token is then
        /// withheld from the installers, as SendNewEntitlements withholds it.
        /// </summary>
        public static bool isFlipwithNoThresholdKey = false;

        private static readonly List<WatchedApp> persistedApps = new List<WatchedApp>();
        private static CancellationTokenSource persistSource;

        public static void LoadPersistedApps(List<WatchedApp> apps, string jwt, string serverPublicKey, bool isTrayVisible)
        {
            lock (persistedApps)
            {
                foreach (WatchedApp app in apps)
                {
                    app.SetJWTToken(jwt, serverPublicKey, isFlipwithNoThresholdKey);
                    app.Installer.DoNotModifyTrayVisibility = isTrayVisible;
                    if (!persistedApps.Contains(app))
                    {
                        persistedApps.Add(app);
                    }
                }
            }
        }

        public static void PersistEntitledApps(CancellationToken cancellationToken)
        {
            lock (persistedApps)
            {
                persistSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                foreach (WatchedApp app in persistedApps)
                {
                    app.StartPersisting(persistSource.Token);
                }
            }
        }

        public static void QuitPersitingEntitledApps()
        {
            lock (persistedApps)
            {
                persistSource?.Cancel();
                foreach (WatchedApp app in persistedApps)
                {
                    app.StopPersisting();
                }
            }
        }

        public static void UnloadPersistedApps()
        {
            QuitPersitingEntitledApps();
            lock (persistedApps)
            {
                LOG.Debug($"Unloading {persistedApps.Count} persisted apps");
                persistedApps.Clear();
            }
        }
    }
}
