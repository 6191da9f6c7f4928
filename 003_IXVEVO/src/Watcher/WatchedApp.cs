using IXVEVO.SmartHealth.DeviceULR;
using IXVEVO.SmartHealthLib;
using log4net;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace IXVEVO.Watcher
{
    /// <summary>
    /// An app of the manifest that the watcher keeps installed: its installer, the files that show
    /// it is installed, and the token it is entitled with. While it is persisted its files are
    /// watched, and a file that breaks has the installer run again to repair the app.
    /// </summary>
    internal class WatchedApp
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(WatchedApp));

        public string ClientAppName;

        public Installer Installer;

        /// <summary>
        /// Built from the app's files each time persistence starts.
        /// </summary>
        public List<MonitoredItem> MonitoredItems = new List<MonitoredItem>();

        /// <summary>
        /// How long in all, and how often, the app waits for the client to enroll before it raises
        /// OnEnrollmentCheck.
        /// </summary>
        public TimeSpan HealthCheckPopupTotalWaitTime;
        public TimeSpan HealthCheckPopupTimeInterval;

        public event EventHandler<TokenExpiredEventArgs> OnTokenExpiry;
        public event EventHandler<OnEnrollmentCheckEventArgs> OnEnrollmentCheck;

        // folder, file name and publisher of each file of the app
        private readonly List<Tuple<string, string, string>> files = new List<Tuple<string, string, string>>();
        private string jwt;
        private CancellationToken persistToken = new CancellationToken(true);
        private int repairing = 0;

        public WatchedApp(string clientAppName)
        {
            ClientAppName = clientAppName;
        }

        public void AddFile(string folder, string fileName, string publisher)
        {
            files.Add(Tuple.Create(folder, fileName, publisher));
        }

        public void SetJWTToken(string token, string serverPublicKey, bool withholdToken)
        {
            jwt = token;
            Installer.Token = withholdToken ? null : token;
            Installer.ServerpubKey = serverPublicKey;
        }

        public void StartPersisting(CancellationToken token)
        {
            persistToken = token;
            MonitoredItems.Clear();
            foreach (var file in files)
            {
                // The watcher needs the folder to exist; the installer then fills it.
                Directory.CreateDirectory(file.Item1);
                var item = new FileItem(new FileSystemWatcherWrapper(new FileSystemWatcher(file.Item1, file.Item2)), file.Item3) { ClientApp = this };
                MonitoredItems.Add(item);
            }
            LOG.Debug($"Persisting {ClientAppName} with {MonitoredItems.Count} monitored items");
            foreach (MonitoredItem item in MonitoredItems)
            {
                item.StartMonitoring();
            }
            Task.Run(() => WaitForTokenExpiry(token));
            if (OnEnrollmentCheck != null)
            {
                Task.Run(() => WaitForEnrollment(token));
            }
        }

        public void StopPersisting()
        {
            foreach (MonitoredItem item in MonitoredItems)
            {
                item.StopMonitoring();
            }
        }

        public void ItemIsCompliant(Incident incident)
        {
            LOG.Info($"{ClientAppName} is compliant again: {incident}");
        }

        /// <summary>
        /// Repairs the app through its installer, one repair at a time; items that break while a
        /// repair runs are covered by it.
        /// </summary>
        public void ItemIsNonCompliant(Incident incident)
        {
            LOG.Info($"{ClientAppName} is not compliant: {incident}");
            if (persistToken.IsCancellationRequested || Interlocked.Exchange(ref repairing, 1) == 1)
            {
                return;
            }
            Task.Run(() =>
            {
                try
                {
                    bool repaired = Installer.InstallApp();
                    LOG.Info($"Repair of {ClientAppName} " + (repaired ? "succeeded" : "failed"));
                    if (repaired && !persistToken.IsCancellationRequested)
                    {
                        // watching again picks up the files the installer restored
                        foreach (MonitoredItem item in MonitoredItems)
                        {
                            item.StopMonitoring();
                            item.StartMonitoring();
                        }
                    }
                }
                finally
                {
                    Interlocked.Exchange(ref repairing, 0);
                }
            });
        }

        private async Task WaitForTokenExpiry(CancellationToken token)
        {
            if (!new JwtTokenValidator(jwt).ValidateToken(out JwtTokenPayload payload))
            {
                return;
            }
            TimeSpan remaining = DateTimeOffset.FromUnixTimeSeconds(payload.Expiry) - DateTimeOffset.UtcNow;
            try
            {
                // Task.Delay takes at most about 24 days; a longer token is rechecked then.
                while (remaining > TimeSpan.Zero)
                {
                    TimeSpan wait = remaining < TimeSpan.FromDays(24) ? remaining : TimeSpan.FromDays(24);
                    await Task.Delay(wait, token);
                    remaining -= wait;
                }
            }
            catch (OperationCanceledException)
            {
                return;
            }
            LOG.Info($"Token of {ClientAppName} has expired");
            OnTokenExpiry?.Invoke(this, new TokenExpiredEventArgs(string.Join(";", payload.ServiceName ?? new List<string>())));
        }

        private async Task WaitForEnrollment(CancellationToken token)
        {
            TimeSpan interval = HealthCheckPopupTimeInterval > TimeSpan.Zero ? HealthCheckPopupTimeInterval : HealthCheckPopupTotalWaitTime;
            try
            {
                for (TimeSpan waited = TimeSpan.Zero; waited < HealthCheckPopupTotalWaitTime && !DeviceInformation.GetTPEnrollState(); waited += interval)
                {
                    await Task.Delay(interval, token);
                }
            }
            catch (OperationCanceledException)
            {
                return;
            }
            LOG.Debug($"Enrollment check for {ClientAppName}");
            OnEnrollmentCheck?.Invoke(this, new OnEnrollmentCheckEventArgs(ClientAppName));
        }
    }
}
