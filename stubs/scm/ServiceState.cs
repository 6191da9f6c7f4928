// Stand-in for what the Service Control Manager keeps in memory on Windows: the status of each
// running service and the control requests sent to it. One folder per service under "scm" beside
// the registry store (MONO_REGISTRY_PATH), so a run with a registry of its own has its own services.
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;

namespace System.ServiceProcess
{
    internal static class ServiceState
    {
        internal const string ServicesKey = @"SYSTEM\CurrentControlSet\Services\";

        // The folder this stand-in was loaded from: the shipped folder, where cmd.exe and the libraries are.
        internal static string StandInDirectory => Path.GetDirectoryName(typeof(ServiceState).Assembly.Location);

        static string Folder(string name, string sub = null)
        {
            var dir = Path.Combine(Environment.GetEnvironmentVariable("MONO_REGISTRY_PATH") ?? Path.GetTempPath(), "scm", name);
            if (sub != null)
                dir = Path.Combine(dir, sub);
            Directory.CreateDirectory(dir);
            return dir;
        }

        internal static string OutputFile(string name) => Path.Combine(Folder(name), "output.log");

        // status file: "<status> <pid> <accepts stop 0|1>"
        internal static void Set(string name, ServiceControllerStatus status, bool canStop, int pid = 0)
        {
            var file = Path.Combine(Folder(name), "status");
            File.WriteAllText(file + ".new", $"{status} {(pid != 0 ? pid : Process.GetCurrentProcess().Id)} {(canStop ? 1 : 0)}");
            // A rename, so that a reader in another process never sees the file half written.
            if (File.Exists(file))
                File.Replace(file + ".new", file, null);
            else
                File.Move(file + ".new", file);
        }

        internal static ServiceControllerStatus Get(string name, out bool canStop)
        {
            canStop = false;
            var file = Path.Combine(Folder(name), "status");
            if (!File.Exists(file))
                return ServiceControllerStatus.Stopped;
            var parts = File.ReadAllText(file).Split(' ');
            var status = (ServiceControllerStatus)Enum.Parse(typeof(ServiceControllerStatus), parts[0]);
            // A host that died without saying so has stopped.
            if (status != ServiceControllerStatus.Stopped && !IsAlive(int.Parse(parts[1])))
                return ServiceControllerStatus.Stopped;
            canStop = parts[2] == "1";
            return status;
        }

        static bool IsAlive(int pid)
        {
            try
            {
                var stat = File.ReadAllText($"/proc/{pid}/stat");
                return !stat.Substring(stat.LastIndexOf(')') + 2).StartsWith("Z");
            }
            catch (IOException)
            {
                return false;
            }
        }

        // A control request, one file each: "stop", "control <code>", "session <reason> <id>".
        internal static void Send(string name, string request)
        {
            var dir = Folder(name, "requests");
            var file = Path.Combine(dir, $"{DateTime.UtcNow.Ticks:D20}-{Guid.NewGuid():N}");
            File.WriteAllText(file + ".tmp", request);
            File.Move(file + ".tmp", file);
        }

        internal static string[] Receive(string name)
        {
            var dir = Folder(name, "requests");
            var files = Directory.GetFiles(dir).Where(f => !f.EndsWith(".tmp")).OrderBy(f => f).ToArray();
            return files.Select(f => { var r = File.ReadAllText(f); File.Delete(f); return r; }).ToArray();
        }

        internal static void ClearRequests(string name)
        {
            foreach (var f in Directory.GetFiles(Folder(name, "requests")))
                File.Delete(f);
        }
    }
}
