using System;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.ServiceProcess;
using log4net;
using hptpsmarthealth.Utils;

namespace IXVEVO.SmartHealth.NamedPipes
{
    /// <summary>
    /// Talks to the vendor's companion security service, which can keep this service
    /// persistent. Its status comes from the service manager; requests go over its named pipe, one
    /// line each ("SuspendMonitoring", "ResumeMonitoring", "GetMonitoringStatus", followed by this
    /// service's name), one line back ("OK" for a signal that was carried out, or the status).
    /// The pipe is up only while the service persists this one.
    /// </summary>
    class SureRunHelper
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(SureRunHelper));

        internal const string SURERUN_SERVICE_NAME = "SureRunService";
        internal const string SURERUN_PIPE_NAME = "SureRunPipe";
        private const int PIPE_CONNECT_TIMEOUT_MS = 5000;

        public enum SureRunServiceStatus
        {
            ServiceNotFound,
            ServiceNotRunning,
            ServiceRunning
        }

        public static SureRunServiceStatus GetSureRunServiceStatus()
        {
            try
            {
                var service = ServiceController.GetServices().FirstOrDefault(s => s.ServiceName == SURERUN_SERVICE_NAME);
                if (service == null)
                {
                    return SureRunServiceStatus.ServiceNotFound;
                }
                return service.Status == ServiceControllerStatus.Running ? SureRunServiceStatus.ServiceRunning : SureRunServiceStatus.ServiceNotRunning;
            }
            catch (Exception e)
            {
                LOG.Warn("Could not read the SureRun service status: " + e.Message);
                return SureRunServiceStatus.ServiceNotFound;
            }
        }

        public bool SignalSureRunToSuspendMonitoring()
        {
            return SendRequest("SuspendMonitoring") == "OK";
        }

        public bool SignalSureRunToResumeMonitoring()
        {
            return SendRequest("ResumeMonitoring") == "OK";
        }

        /// <summary>The status SureRun reports for this service, null when it cannot be asked.</summary>
        public string GetSureRunDetailedMonitoringStatus()
        {
            return SendRequest("GetMonitoringStatus");
        }

        public bool IsNamedPipeConnected()
        {
            try
            {
                using (var pipe = new NamedPipeClientStream(".", SURERUN_PIPE_NAME, PipeDirection.InOut))
                {
                    pipe.Connect(PIPE_CONNECT_TIMEOUT_MS);
                    return pipe.IsConnected;
                }
            }
            catch (Exception e)
            {
                LOG.Debug("SureRun named pipe not available: " + e.Message);
                return false;
            }
        }

        private string SendRequest(string request)
        {
            try
            {
                using (var pipe = new NamedPipeClientStream(".", SURERUN_PIPE_NAME, PipeDirection.InOut))
                {
                    pipe.Connect(PIPE_CONNECT_TIMEOUT_MS);
                    var writer = new StreamWriter(pipe) { AutoFlush = true };
                    var reader = new StreamReader(pipe);
                    writer.WriteLine(request + " " + HelperFunctions.GetStandaloneServicesScanName());
                    string reply = reader.ReadLine();
                    LOG.Debug($"SureRun {request}: {reply}");
                    return reply;
                }
            }
            catch (Exception e)
            {
                LOG.Warn($"SureRun request {request} failed: {e.Message}");
                return null;
            }
        }
    }
}
