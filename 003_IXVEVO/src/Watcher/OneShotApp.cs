/*
 * Wraps an Installer under a client app name so a caller can pass it a JWT and trigger one install
 * attempt. SetJWTToken writes the token into the Installer. RemediateApp then runs InstallApp and,
 * when support telemetry is enabled, records the result as a step status.
 */
using IXVEVO.SmartHealth;
using IXVEVO.SmartHealth.Helpers;
using IXVEVO.SmartHealthSupportTelemetry;
using log4net;
using System.Security.Cryptography;
using System.Threading;

namespace IXVEVO.Watcher
{
    internal class OneShotApp
    {
        public string ClientAppName;

        // Local source used to control this app's external/global execution retries
        private CancellationTokenSource cts = new CancellationTokenSource();
        private CancellationToken cancellationToken;
        private CancellationToken globalToken;
        private int MaxRetryAttempts = 3;

        // Internal installer helper class to manage the internals of this app
        public Installer Installer;

        public OneShotApp(string name, int _MaxRetryAttempts = 3)
        {
            ClientAppName = name;
            MaxRetryAttempts = _MaxRetryAttempts;
            cancellationToken = cts.Token;
        }
        /// <summary>
        /// Installer must be assigned before this call; the token is then used when InstallApp
        /// builds its arguments.
        /// </summary>
        public void SetJWTToken(string jwt)
        {
            this.Installer.Token = jwt;
        }

        public void SetGlobalToken(CancellationToken token)
        {
            globalToken = token;
        }

        public void RemediateApp()
        {
                // Runs synchronously and holds the shared install lock until the installer process
                // exits.
                bool installResult = Installer.InstallApp();

                if (SupportTelemetry.Instance.TelemetrySupportConfig.IsTelemetrySupportEnabled)
                {
                    SupportTelemetry.Instance.SetHPSSStepStatus("SendJWTToken", installResult);
                }
        }
    }
}
