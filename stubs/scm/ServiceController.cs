// Stand-in for System.ServiceProcess.ServiceController (the members the code calls): services are
// the records under HKLM\SYSTEM\CurrentControlSet\Services that have an image; Start runs the
// record's image with mono; Stop and ExecuteCommand send control requests to the hosting process
// (ServiceBase.Run); the status is what that process reports.
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using Microsoft.Win32;

namespace System.ServiceProcess
{
    public class ServiceController : Component
    {
        public ServiceController(string name)
        {
            ServiceName = name;
        }

        public string ServiceName { get; }

        public ServiceControllerStatus Status => ServiceState.Get(ServiceName, out _);

        public bool CanStop
        {
            get
            {
                var status = ServiceState.Get(ServiceName, out bool canStop);
                return status == ServiceControllerStatus.Running && canStop;
            }
        }

        public static ServiceController[] GetServices()
        {
            using (var services = Registry.LocalMachine.OpenSubKey(ServiceState.ServicesKey))
            {
                if (services == null)
                    return new ServiceController[0];
                return services.GetSubKeyNames()
                    .Where(n => { using (var k = services.OpenSubKey(n)) return k?.GetValue("ImagePath") != null; })
                    .Select(n => new ServiceController(n)).ToArray();
            }
        }

        RegistryKey OpenRecord()
        {
            var key = Registry.LocalMachine.OpenSubKey(ServiceState.ServicesKey + ServiceName);
            if (key == null || key.GetValue("ImagePath") == null)
                throw new InvalidOperationException($"Cannot open {ServiceName} service on computer '.'.", new Win32Exception(1060));
            return key;
        }

        public void Start()
        {
            string image;
            using (var key = OpenRecord())
            {
                if (Convert.ToInt32(key.GetValue("Start", 3)) == (int)ServiceStartMode.Disabled)
                    throw new InvalidOperationException($"Cannot start service {ServiceName} on computer '.'.", new Win32Exception(1058));
                image = (string)key.GetValue("ImagePath");
            }
            if (Status != ServiceControllerStatus.Stopped)
                throw new InvalidOperationException($"Cannot start service {ServiceName} on computer '.'.", new Win32Exception(1056));

            // ImagePath: "<exe>" [arguments]
            string exe = image.StartsWith("\"") ? image.Substring(1, image.IndexOf('"', 1) - 1) : image.Split(' ')[0];
            string args = image.Substring(Math.Min(image.Length, exe.Length + (image.StartsWith("\"") ? 2 : 0))).Trim();
            ServiceState.ClearRequests(ServiceName);
            FlushRegistry();

            // The service runs detached from the caller's console; its output goes to the service's
            // folder. Its libraries and cmd.exe are found in the folder this stand-in ships in.
            var psi = new ProcessStartInfo("/bin/sh", "-c 'exec mono \"$SCM_IMAGE\" $SCM_ARGS </dev/null >>\"$SCM_OUTPUT\" 2>&1'")
            {
                UseShellExecute = false
            };
            psi.EnvironmentVariables["SCM_IMAGE"] = exe.Replace('\\', '/');
            psi.EnvironmentVariables["SCM_ARGS"] = args;
            psi.EnvironmentVariables["SCM_OUTPUT"] = ServiceState.OutputFile(ServiceName);
            string dir = ServiceState.StandInDirectory;
            string monoPath = Environment.GetEnvironmentVariable("MONO_PATH");
            psi.EnvironmentVariables["MONO_PATH"] = string.IsNullOrEmpty(monoPath) ? dir : dir + ":" + monoPath;
            psi.EnvironmentVariables["PATH"] = dir + ":" + Environment.GetEnvironmentVariable("PATH");
            psi.EnvironmentVariables["MONO_CONFIG"] = MonoConfig(Path.GetFileName(exe.Replace('\\', '/')), dir);
            using (var process = Process.Start(psi))
            {
                // sh execs mono: the same process hosts the service
                ServiceState.Set(ServiceName, ServiceControllerStatus.StartPending, false, process.Id);
            }
        }

        // Mono writes a registry change to its files up to 3 s later (Windows has it at once), and the
        // service reads the registry as it starts: what this process wrote (the installer's consent)
        // is written out first.
        static void FlushRegistry()
        {
            var handler = typeof(object).Assembly.GetType("Microsoft.Win32.KeyHandler");
            var keys = handler?.GetField("dir_to_handler", Reflection.BindingFlags.NonPublic | Reflection.BindingFlags.Static)?.GetValue(null) as Collections.IDictionary;
            if (keys == null)
                return;
            object[] open;
            lock (handler)
            {
                open = keys.Values.Cast<object>().ToArray();
            }
            foreach (var key in open)
                handler.GetMethod("Flush").Invoke(key, null);
        }

        // The image is installed without the <exe>.config that sends its Windows DLL imports to the
        // Windows-API stand-in: Mono's own configuration with the shipped config's dllmap lines
        // added (targets in the shipped folder) stands in for DLLs Windows has system-wide.
        string MonoConfig(string exeName, string dir)
        {
            var config = XDocument.Load(Environment.GetEnvironmentVariable("MONO_CONFIG") ?? "/etc/mono/config");
            var shipped = Path.Combine(dir, exeName + ".config");
            if (File.Exists(shipped))
            {
                foreach (var map in XDocument.Load(shipped).Root.Elements("dllmap"))
                {
                    var target = Path.Combine(dir, (string)map.Attribute("target"));
                    if (File.Exists(target))
                        map.SetAttributeValue("target", target);
                    config.Root.Add(map);
                }
            }
            var file = Path.Combine(Path.GetDirectoryName(ServiceState.OutputFile(ServiceName)), "mono.config");
            config.Save(file);
            return file;
        }

        public void Stop()
        {
            if (!CanStop)
                throw new InvalidOperationException($"Cannot stop {ServiceName} service on computer '.'.", new Win32Exception(1062));
            ServiceState.Send(ServiceName, "stop");
        }

        public void ExecuteCommand(int command)
        {
            if (Status != ServiceControllerStatus.Running)
                throw new InvalidOperationException($"Cannot control {ServiceName} service on computer '.'.", new Win32Exception(1062));
            ServiceState.Send(ServiceName, "control " + command);
        }

        // Not a ServiceController member: what Windows does at a logon or logoff (cmd.exe "sc sessionchange").
        internal void SendSessionChange(SessionChangeReason reason, int sessionId)
        {
            if (Status != ServiceControllerStatus.Running)
                throw new InvalidOperationException($"Cannot control {ServiceName} service on computer '.'.", new Win32Exception(1062));
            ServiceState.Send(ServiceName, $"session {reason} {sessionId}");
        }

        public void WaitForStatus(ServiceControllerStatus desiredStatus, TimeSpan timeout)
        {
            var end = DateTime.UtcNow + timeout;
            while (Status != desiredStatus)
            {
                if (DateTime.UtcNow > end)
                    throw new TimeoutException("Time out has expired and the operation has not been completed.");
                Thread.Sleep(250);
            }
        }
    }

    public class TimeoutException : SystemException
    {
        public TimeoutException(string message) : base(message) { }
    }

    public enum ServiceControllerStatus
    {
        Stopped = 1,
        StartPending = 2,
        StopPending = 3,
        Running = 4,
        ContinuePending = 5,
        PausePending = 6,
        Paused = 7
    }

    public enum ServiceStartMode
    {
        Boot = 0,
        System = 1,
        Automatic = 2,
        Manual = 3,
        Disabled = 4
    }

    public enum ServiceAccount
    {
        LocalService = 0,
        NetworkService = 1,
        LocalSystem = 2,
        User = 3
    }
}
