using System;
using System.ServiceProcess;
using log4net;
using IXVEVO.SmartHealth;
using IXVEVO.SmartHealth.Utils;
using IXVEVO.NetworkProxy.Utils;
using hptpsmarthealth.Utils;

namespace daltador
{
    /// <summary>
    /// The Windows service: it holds the engine, starts it with the service and stops it with the
    /// service or at shutdown, tells it about user logons and logoffs, and runs the update check
    /// when the update task sends its custom command.
    /// </summary>
    class daltador : ServiceBase
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(daltador));

        private readonly SmartHealthEngine engine = new SmartHealthEngine();

        public daltador()
        {
            ServiceName = HelperFunctions.GetStandaloneServicesScanName();
            CanStop = true;
            CanShutdown = true;
            CanHandleSessionChangeEvent = true;
        }

        /// <summary>
        /// Configures the service's logging; a failure leaves logging unconfigured and is not
        /// raised, so the service still starts.
        /// </summary>
        public void InitializeLog()
        {
            try
            {
                LoggingUtil.ReinitLogging();
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("Could not configure logging: " + e.Message);
            }
        }

        public void LogStartupInfo()
        {
            SmartHealthMain.LogStartupInfo();
        }

        protected override void OnStart(string[] args)
        {
            // No logon event reaches a service for a user who logged on before it started, so
            // the active session is read here.
            SmartHealthEngine.is_logged_on = CurrentUserUtils.GetActiveSessionId() != 0;
            LOG.Info($"Service starting, user logged on: {SmartHealthEngine.is_logged_on}");
            engine.Start();
        }

        protected override void OnStop()
        {
            LOG.Info("Service stopping");
            engine.StopOperations();
        }

        protected override void OnShutdown()
        {
            LOG.Info("System shutting down");
            engine.StopOperations();
        }

        protected override void OnSessionChange(SessionChangeDescription changeDescription)
        {
            LOG.Info($"Session {changeDescription.SessionId}: {changeDescription.Reason}");
            if (changeDescription.Reason == SessionChangeReason.SessionLogon)
            {
                SmartHealthEngine.is_logged_on = true;
                SmartHealthEngine.OnSessionLogon();
                // A popup deferred while no one was logged on is shown now, once.
                if (SmartHealthEngine.RefirePopupOnLogon)
                {
                    SmartHealthEngine.RefirePopupOnLogon = false;
                    SmartHealthEngine.RefirePopup();
                }
            }
            else if (changeDescription.Reason == SessionChangeReason.SessionLogoff)
            {
                SmartHealthEngine.is_logged_on = false;
            }
        }

        protected override void OnCustomCommand(int command)
        {
            LOG.Info($"Custom command {command}");
            if (command == (int)LifeCycleState.BeginMonitoringUpdates)
            {
                SmartHealthEngine.CheckForSHUpdate();
            }
        }
    }
}
