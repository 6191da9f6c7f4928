// Stand-in for System.ServiceProcess.ServiceBase: Run hosts the services in this process, reports
// their status, and hands them the stop, custom-command and session-change requests sent to them
// (ServiceController.Stop/ExecuteCommand, cmd.exe "sc control" and "sc sessionchange").
using System.ComponentModel;
using System.Linq;
using System.Threading;

namespace System.ServiceProcess
{
    public class ServiceBase : Component
    {
        public string ServiceName { get; set; }

        public bool CanStop { get; set; } = true;

        public bool CanShutdown { get; set; }

        public bool CanHandleSessionChangeEvent { get; set; }

        /// <summary>
        /// AutoLog is never read in this stub, whereas in .NET it writes start, stop and failure
        /// entries to the Application event log.
        /// </summary>
        public bool AutoLog { get; set; } = true;

        protected virtual void OnStart(string[] args) { }

        protected virtual void OnStop() { }

        protected virtual void OnShutdown() { }

        protected virtual void OnCustomCommand(int command) { }

        protected virtual void OnSessionChange(SessionChangeDescription changeDescription) { }

        public static void Run(ServiceBase service)
        {
            Run(new[] { service });
        }

        // Returns once every service has stopped.
        public static void Run(ServiceBase[] services)
        {
            var running = services.Where(s => s.Begin()).ToList();
            while (running.Count > 0)
            {
                Thread.Sleep(250);
                running.RemoveAll(s => !s.Handle());
            }
        }

        bool Begin()
        {
            ServiceState.Set(ServiceName, ServiceControllerStatus.StartPending, false);
            try
            {
                // The .NET ServiceBase passes OnStart the arguments given to
                // ServiceController.Start. This stub passes the host process's command-line
                // arguments, without the program name.
                OnStart(Environment.GetCommandLineArgs().Skip(1).ToArray());
            }
            catch (Exception e)
            {
                Console.Error.WriteLine($"Service cannot be started. {e}");
                ServiceState.Set(ServiceName, ServiceControllerStatus.Stopped, false);
                return false;
            }
            ServiceState.Set(ServiceName, ServiceControllerStatus.Running, CanStop);
            return true;
        }

        // false once the service has stopped
        bool Handle()
        {
            foreach (var request in ServiceState.Receive(ServiceName))
            {
                var words = request.Split(' ');
                try
                {
                    if (words[0] == "stop" && CanStop)
                    {
                        ServiceState.Set(ServiceName, ServiceControllerStatus.StopPending, false);
                        OnStop();
                        ServiceState.Set(ServiceName, ServiceControllerStatus.Stopped, false);
                        return false;
                    }
                    if (words[0] == "control")
                        OnCustomCommand(int.Parse(words[1]));
                    if (words[0] == "session" && CanHandleSessionChangeEvent)
                        OnSessionChange(new SessionChangeDescription((SessionChangeReason)Enum.Parse(typeof(SessionChangeReason), words[1], true), int.Parse(words[2])));
                }
                catch (Exception e)
                {
                    Console.Error.WriteLine($"Service {ServiceName}: request '{request}' failed: {e}");
                }
            }
            return true;
        }
    }

    public struct SessionChangeDescription
    {
        internal SessionChangeDescription(SessionChangeReason reason, int id)
        {
            Reason = reason;
            SessionId = id;
        }

        public SessionChangeReason Reason { get; }

        public int SessionId { get; }
    }

    public enum SessionChangeReason
    {
        ConsoleConnect = 1,
        ConsoleDisconnect = 2,
        RemoteConnect = 3,
        RemoteDisconnect = 4,
        SessionLogon = 5,
        SessionLogoff = 6,
        SessionLock = 7,
        SessionUnlock = 8,
        SessionRemoteControl = 9
    }
}
