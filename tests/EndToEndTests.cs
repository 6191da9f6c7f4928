/*
 * Runs the built service executable under Mono in a scratch folder with its own registry
 * directory, notification folder and request log. It runs against a local cloud server process on
 * a free loopback port. Start gives every child process the same environment: registry path,
 * device file, notification folder, a preloaded native library and the binary folder ahead of
 * PATH. Run waits for a child and returns its exit code. The single test prepares the host, starts
 * the server, installs the service with consent, and follows progress through the service log, the
 * request log and registry files before stopping the service.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Xml.Linq;
using Xunit;

namespace IXVEVO.Tests
{
    /// <summary>
    /// The service as README "End to end" runs it: the host prepared, the cloud stand-in started,
    /// hptpsmarthealth.exe installed with consent and left running under the SCM stand-in, driven
    /// with cmd.exe's sc, stopped and uninstalled. What it did is read from its log, its registry
    /// and the stand-in's request log. A registry, notification centre and port of its own.
    /// </summary>
    public class EndToEndTests : IDisposable
    {
        /// <summary>
        /// Executables, the device file and the preloaded library are all found next to the test
        /// assembly.
        /// </summary>
        private static readonly string Bin = Path.GetDirectoryName(typeof(EndToEndTests).Assembly.Location);
        /// <summary>
        /// The service log is in the shared common application data folder rather than under root,
        /// so it can hold text from earlier runs. Log below reads only what follows the recorded
        /// offset.
        /// </summary>
        private static readonly string ServiceLog = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "IXVEVO", "StreamLog", "IXVEVO Services Scan", "daltador.log");
        /// <summary>
        /// A new GUID-named folder for each instance keeps this run's registry, notifications and
        /// request log apart from any other run.
        /// </summary>
        private readonly string root = Path.Combine(Path.GetTempPath(), "e2e-" + Guid.NewGuid().ToString("N"));
        private string RegistryDir => Path.Combine(root, "registry");
        private string Centre => Path.Combine(root, "centre");
        private string Requests => Path.Combine(root, "cloud.log");
        private string Toast => Path.Combine(Centre, "hpnotifications", "HPConsentNotification", "hp-popup-base.xml");
        /// <summary>
        /// The server process is kept so Dispose can kill it; it stays null if the test fails
        /// before starting it.
        /// </summary>
        private Process server;

        public void Dispose()
        {
            // Uninstall runs while the registry directory still exists, and its exit code is
            // ignored so cleanup continues after a test that failed early.
            Run("hptpsmarthealth.exe", "-a uninstall");
            if (server != null && !server.HasExited)
            {
                server.Kill();
            }
            Directory.Delete(root, true);
        }

        /// <summary>
        /// Every executable is passed to mono as a quoted path followed by its arguments unchanged;
        /// output is redirected so callers can read or drain it.
        /// </summary>
        private ProcessStartInfo Start(string exe, string args) => new ProcessStartInfo("mono", $"\"{Path.Combine(Bin, exe)}\" {args}")
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            WorkingDirectory = root,
            EnvironmentVariables =
            {
                ["MONO_REGISTRY_PATH"] = RegistryDir,
                ["WMI_DEVICE_FILE"] = Path.Combine(Bin, "wmi-device.json"),
                ["NOTIFICATION_CENTRE"] = Centre,
                ["LD_PRELOAD"] = Path.Combine(Bin, "libwin32.so"),
                ["PATH"] = Bin + ":" + Environment.GetEnvironmentVariable("PATH"),
            }
        };

        private int Run(string exe, string args)
        {
            using (var p = Process.Start(Start(exe, args)))
            {
                // Reading all output before WaitForExit prevents a child that writes a lot from
                // blocking on a full pipe.
                p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return p.ExitCode;
            }
        }

        private static string Read(string file)
        {
            // A missing file reads as empty text, so polling can start before the service has
            // created its log.
            if (!File.Exists(file)) return "";
            // FileShare.ReadWrite lets the log be read while the running service still has it open
            // for writing.
            using (var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                return new StreamReader(stream).ReadToEnd();
            }
        }

        private static bool WaitFor(Func<bool> condition, int seconds)
        {
            // Polls every 250 ms until the deadline, then checks once more, so a condition met at
            // the last moment still counts.
            for (var end = DateTime.UtcNow.AddSeconds(seconds); DateTime.UtcNow < end; Thread.Sleep(250))
            {
                if (condition()) return true;
            }
            return condition();
        }

        /// <summary>
        /// The notification file is placed in the centre's folder; its removal is the sign the
        /// start-up and logon steps look for.
        /// </summary>
        private void PutToast()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Toast));
            File.WriteAllText(Toast, "<toast/>");
        }

        private string RegValue(string key, string name)
        {
            // Follows the registry directory layout: LocalMachine, then the key path lower-cased
            // with slashes, then values.xml. It returns null when either the file or the named
            // value is missing.
            var file = Path.Combine(RegistryDir, "LocalMachine", key.ToLowerInvariant().Replace('\\', '/'), "values.xml");
            return File.Exists(file) ? XDocument.Load(file).Root.Elements("value").FirstOrDefault(v => (string)v.Attribute("name") == name)?.Value : null;
        }

        [Fact]
        public void ServiceRunsAgainstTheCloudStandInFromStartToStop()
        {
            // host set-up (setup state, local configuration at the port), the policy that skips the delayed start
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            Directory.CreateDirectory(root);
            // The setup run must exit with 0 before the policy is written or the server is
            // started.
            Assert.Equal(0, Run("cloudservers.exe", $"--setup --port {port}"));
            var policy = Path.Combine(RegistryDir, "LocalMachine", "software", "policies", "ixvevo", "ixvevo smarthealth");
            Directory.CreateDirectory(policy);
            // The policy value is written directly as the XML file the registry directory uses,
            // under the same lower-cased path RegValue reads from.
            new XElement("values", new XElement("value", new XAttribute("name", "IgnoreDelayedStart"), new XAttribute("type", "string"), "true"))
                .Save(Path.Combine(policy, "values.xml"));
            server = Process.Start(Start("cloudservers.exe", $"--port {port} --log \"{Requests}\""));
            // Reading the first output line waits until the server reports it is listening, so the
            // service is never installed against a closed port.
            Assert.StartsWith("Listening", server.StandardOutput.ReadLine());
            PutToast();
            // Recording the log length before install makes Log return only this run's text. If
            // the file becomes shorter than the offset, the whole text is returned instead.
            var offset = Read(ServiceLog).Length;
            string Log()
            {
                var log = Read(ServiceLog);
                return log.Length >= offset ? log.Substring(offset) : log;
            }

            // AllowSupport is the consent given at install, which later shows up as the
            // Undefined-to-Support change in the log.
            Assert.Equal(0, Run("hptpsmarthealth.exe", "-a install -c AllowSupport"));

            // start-up, the unsigned configuration refused, consent, discovery: the request reaches the stand-in, the chain is refused, the loop backs off
            Assert.True(WaitFor(() => Log().Contains("Querying discovery service in 4 Minutes."), 30), Log());
            Assert.False(File.Exists(Toast));
            var started = Log();
            Assert.DoesNotContain("Imaging or OOBE still in progress", started);
            Assert.Contains("Skipping delayed start.", started);
            Assert.Contains("Monitoring consent record since IXVEVO Services Scan is not present on device", started);
            Assert.Contains("Unable to update the configuration: refused, its signature does not verify", started);
            Assert.Contains("Consent Record updated from Undefined to Support.", started);
            Assert.Contains("Proceeding to query Discovery Service using DPIN", started);
            Assert.Contains("New Entitlement verification failed.", started);
            // Single requires exactly one discovery request. The request body is JSON escaped
            // inside the log line, hence the backslashed quotes when checking the PIN type.
            var discovery = Read(Requests).Split('\n').Single(l => l.Contains("\"/v2/services\""));
            Assert.Contains("\\\"pin_type\\\":\\\"DPIN\\\"", discovery);
            Assert.Contains("\"status\":200", discovery);

            // the update task's action, run by hand: the service asks the stand-in for the update
            var exec = XDocument.Load(Path.Combine(RegistryDir, "Tasks", "SmartHealthUpdateTask")).Descendants().First(e => e.Name.LocalName == "Exec").Elements().ToList();
            Assert.Equal(0, Run(exec[0].Value, exec[1].Value));
            // Waits up to 20 s for exactly two GET requests for the service executable in the
            // request log.
            Assert.True(WaitFor(() => Read(Requests).Split('\n').Count(l => l.Contains("\"GET\",\"path\":\"/files/hptpsmarthealth.exe\"")) == 2, 20), Read(Requests));

            // a logon runs the notification uninstallers
            PutToast();
            // A session-change logon event for session 1 is sent to the service through sc.
            Assert.Equal(0, Run("cmd.exe", "/C sc sessionchange daltador logon 1"));
            Assert.True(WaitFor(() => !File.Exists(Toast), 20), Log());

            // the analytics pass, a minute after the start; support telemetry goes to the stand-in
            Assert.True(WaitFor(() => Log().Contains("Will attempt to collect data class in 24 hours"), 75), Log());
            Assert.Contains("Collecting services scan data class with AllowNecessary flag set to: False", Log());
            Assert.Contains("\"path\":\"/telemetry\"", Read(Requests));
            // The discovery response code stored in the consent key is read back from the registry
            // directory's files.
            Assert.Equal("200", RegValue(@"SOFTWARE\Policies\IXVEVO\Consent", "DiscoveryResponseCode"));

            // stop: operations end and the process exits
            var pid = int.Parse(File.ReadAllText(Path.Combine(RegistryDir, "scm", "daltador", "status")).Split(' ')[1]);
            Assert.Equal(0, Run("cmd.exe", "/C sc control daltador stop"));
            // The process has exited once its /proc entry is gone, a check that depends on a Linux
            // procfs.
            Assert.True(WaitFor(() => !Directory.Exists("/proc/" + pid), 20));
            Assert.Contains("Cancellation was requested. Stopping discovery service query task.", Log());
        }
    }
}
