/*
 * Runs hptpsmarthealth.exe and cmd.exe as child processes under Mono, with an environment that
 * points Mono's registry at a per-test folder, names the device JSON file, preloads libwin32.so
 * and puts the test binaries first on PATH. Results are read from the files the child leaves
 * behind: one values.xml per registry key, a "status pid" file per service under the registry
 * folder, and the shared service log, read only from an offset taken before the step under test.
 * Dispose stops the service through sc, kills it by pid if it has not stopped within 20 s, and
 * deletes the test's folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Linq;
using IXVEVO.SmartHealthLib.Consent;
using Microsoft.Win32.TaskScheduler;
using Newtonsoft.Json.Linq;
using Xunit;

namespace IXVEVO.Tests
{
    /// <summary>
    /// hptpsmarthealth.exe as a process under Mono, as the README runs it: its command line and exit
    /// codes, install, uninstall, waitforoobe, and the service as the service manager runs it
    /// (start checks, custom command, session logon, stop). Each test has a registry, a device file
    /// and a working folder of its own (the install folder lands there: ProgramFiles is empty under
    /// Mono). Linux keeps 8 bits of an exit code, so 1603 arrives as 1603 &amp; 0xFF.
    /// </summary>
    public class SmartHealthMainTests : IDisposable
    {
        /// <summary>
        /// The folder of the test assembly, where Run finds the programs it starts and WriteDevice
        /// finds its device template.
        /// </summary>
        private static readonly string Bin = Path.GetDirectoryName(typeof(SmartHealthMainTests).Assembly.Location);
        /// <summary>
        /// The log path is shared by all tests, so tests read only what was appended after an
        /// offset they recorded first.
        /// </summary>
        private static readonly string ServiceLog = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "IXVEVO", "StreamLog", "IXVEVO Services Scan", "daltador.log");
        /// <summary>
        /// 1603 is 6 × 256 + 67, so the exit code seen is 67.
        /// </summary>
        private const int InstallFailure = 1603 & 0xFF;
        /// <summary>
        /// A fresh GUID-named root for each test, holding its registry, device file and working
        /// folder.
        /// </summary>
        private readonly string root = Path.Combine(Path.GetTempPath(), "shmain-" + Guid.NewGuid().ToString("N"));
        private string RegistryDir => Path.Combine(root, "registry");
        private string Work => Path.Combine(root, "work");
        private string InstallDir => Path.Combine(Work, "HP", "HP TechPulse SmartHealth");

        public SmartHealthMainTests()
        {
            Directory.CreateDirectory(Work);
            WriteDevice();
        }

        public void Dispose()
        {
            // A service still running from this test is stopped first, so that its process
            // releases the files under root before they are deleted.
            if (ServiceStatus() != "Stopped")
            {
                Sc("control", "daltador", "stop");
                if (!WaitFor(() => ServiceStatus() == "Stopped", 20))
                {
                    Process.GetProcessById(ServicePid()).Kill();
                }
            }
            Directory.Delete(root, true);
        }

        // the stand-in device (bin/wmi-device.json) with the BIOS strings a start reads
        private void WriteDevice(string manufacturer = "IXVEVO", string featureByte = "3X476J6S6b7B7M7R.AB", string buildId = "21WWSTANDIN#SABD#DABD")
        {
            // Starts from the template each time and replaces the manufacturer and the two BIOS
            // strings, then writes the result to the file WMI_DEVICE_FILE names.
            var device = JObject.Parse(File.ReadAllText(Path.Combine(Bin, "wmi-device.json")));
            device["root\\cimv2"]["Win32_ComputerSystem"]["instances"][0]["Manufacturer"] = manufacturer;
            var strings = (JArray)device["root\\IXVEVO\\InstrumentedBIOS"]["HPBIOS_BIOSString"]["instances"];
            // Every entry with a matching Name is updated, not just the first.
            strings.Where(s => (string)s["Name"] == "Build ID").ToList().ForEach(s => s["Value"] = buildId);
            strings.Where(s => (string)s["Name"] == "Feature Byte").ToList().ForEach(s => s["Value"] = featureByte);
            File.WriteAllText(Path.Combine(root, "device.json"), device.ToString());
        }

        private (int Code, string Output) Run(string exe, string args, int timeoutSeconds = 120)
        {
            // The program runs under mono with its quoted path, starting in Work.
            var psi = new ProcessStartInfo("mono", $"\"{Path.Combine(Bin, exe)}\" {args}")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                WorkingDirectory = Work
            };
            psi.EnvironmentVariables["MONO_REGISTRY_PATH"] = RegistryDir;
            psi.EnvironmentVariables["WMI_DEVICE_FILE"] = Path.Combine(root, "device.json");
            psi.EnvironmentVariables["LD_PRELOAD"] = Path.Combine(Bin, "libwin32.so");
            // The ":" separator is the Unix one; Bin comes first, so programs the child starts by
            // name are found there.
            psi.EnvironmentVariables["PATH"] = Bin + ":" + Environment.GetEnvironmentVariable("PATH");
            using (var p = Process.Start(psi))
            {
                // Output is read asynchronously before the wait, so a child that fills the pipe
                // cannot block until the timeout.
                var output = p.StandardOutput.ReadToEndAsync();
                // On timeout the child is killed and the test fails; Assert.Fail throws, so
                // nothing is returned.
                if (!p.WaitForExit(timeoutSeconds * 1000))
                {
                    p.Kill();
                    Assert.Fail($"{exe} {args} did not exit");
                }
                return (p.ExitCode, output.Result);
            }
        }

        private (int Code, string Output) Exe(string args, int timeoutSeconds = 120) => Run("hptpsmarthealth.exe", args, timeoutSeconds);

        /// <summary>
        /// The exit code of the sc call is ignored; callers check its effects instead.
        /// </summary>
        private void Sc(params string[] args) => Run("cmd.exe", "/C sc " + string.Join(" ", args));

        // Mono's registry files: one values.xml per key, key names in lower case
        private string RegValue(string key, string name)
        {
            // Registry key paths map to lower-case folders, with backslashes turned into slashes.
            var file = Path.Combine(RegistryDir, "LocalMachine", key.ToLowerInvariant().Replace('\\', '/'), "values.xml");
            // Null when the key's file is missing or it holds no value of that name; otherwise the
            // value's text.
            return File.Exists(file) ? XDocument.Load(file).Root.Elements("value").FirstOrDefault(v => (string)v.Attribute("name") == name)?.Value : null;
        }

        private void SetRegValue(string key, string name, int value)
        {
            var dir = Path.Combine(RegistryDir, "LocalMachine", key.ToLowerInvariant().Replace('\\', '/'));
            Directory.CreateDirectory(dir);
            // This writes a values.xml holding just this one int value, replacing any file already
            // there.
            new XElement("values", new XElement("value", new XAttribute("name", name), new XAttribute("type", "int"), value)).Save(Path.Combine(dir, "values.xml"));
        }

        private string[] StatusLine()
        {
            // The file holds the status and the pid separated by a space, so index 0 is the status
            // and index 1 the pid.
            var file = Path.Combine(RegistryDir, "scm", "daltador", "status");
            return File.Exists(file) ? File.ReadAllText(file).Split(' ') : null;
        }

        private int ServicePid() => int.Parse(StatusLine()[1]);

        private string ServiceStatus()
        {
            var status = StatusLine();
            // A missing file or a pid with no /proc entry counts as "Stopped", whatever the file
            // last said.
            return status == null || !Directory.Exists("/proc/" + status[1]) ? "Stopped" : status[0];
        }

        private static bool WaitFor(Func<bool> condition, int seconds)
        {
            // Checks every 250 ms until the deadline, then once more, so a condition met at the
            // last moment still counts.
            for (var end = DateTime.UtcNow.AddSeconds(seconds); DateTime.UtcNow < end; Thread.Sleep(250))
            {
                if (condition()) return true;
            }
            return condition();
        }

        /// <summary>
        /// 0 when the log does not exist yet, so a first run reads it from the beginning.
        /// </summary>
        private static long LogLength() => File.Exists(ServiceLog) ? new FileInfo(ServiceLog).Length : 0;

        private static string LogSince(long offset)
        {
            // FileShare.ReadWrite lets the file be opened while the service still writes to it.
            using (var stream = new FileStream(ServiceLog, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                stream.Seek(offset, SeekOrigin.Begin);
                return new StreamReader(stream).ReadToEnd();
            }
        }

        /// <summary>
        /// 87 is the exit code for input that the parser rejects; each of those rows also prints
        /// the usage example.
        /// </summary>
        [Theory]
        [InlineData("--help", 0, "whitepaper")]
        [InlineData("--version", 0, "Running hptpsmarthealth version")]
        [InlineData("--bogus", 87, "-a install -c allowSupport")]
        [InlineData("-a bogus", 87, "-a install -c allowSupport")]
        [InlineData("-a install -c NoSuchConsent", 87, "-a install -c allowSupport")]
        // CommandLineParser 2.9.1 takes several values after one -c; a second -c is a repeated option
        [InlineData("-a install -c AllowSupport -c AllowMarketing", 87, "-a install -c allowSupport")]
        // names and values are case-insensitive: this is the uninstall, which finds no service
        [InlineData("-A UNINSTALL", InstallFailure, "Error while uninstalling service")]
        public void CommandLineGivesItsTextAndExitCode(string args, int code, string text)
        {
            var (exit, output) = Exe(args);

            Assert.Equal(code, exit);
            Assert.Contains(text, output);
        }

        [Theory]
        [InlineData("-c AllowSupport", "True", "AllowSupport")]
        [InlineData("-c AllowSupport -m notManaged", null, "AllowSupport")]
        [InlineData("-c AllowSupport AllowMarketing", "True", "AllowSupport,AllowMarketing")]
        public void InstallWritesConsentCopiesRecordsAndStartsTheService(string consent, string managed, string accepted)
        {
            // Each row gives the consent options after "-a install".
            var (exit, output) = Exe("-a install " + consent);

            Assert.Equal(0, exit);
            Assert.Contains("daltador is now running on your device", output);
            // "-m notManaged" leaves Managed unset; otherwise it is "True".
            Assert.Equal(managed, RegValue(@"SOFTWARE\Policies\IXVEVO\Consent", "Managed"));
            Assert.All(accepted.Split(','), c => Assert.Equal("Accepted", RegValue(@"SOFTWARE\Policies\IXVEVO\Consent", c)));
            Assert.True(File.Exists(Path.Combine(InstallDir, "hptpsmarthealth.exe")));
            Assert.Contains("Third-party software notices", File.ReadAllText(Path.Combine(InstallDir, "notice.txt")));
            // The image path is the installed exe, in quotes.
            Assert.Equal($"\"{Path.Combine(InstallDir, "hptpsmarthealth.exe")}\"", RegValue(@"SYSTEM\CurrentControlSet\Services\daltador", "ImagePath"));
            // 2 is the automatic start type in a service's registry entry.
            Assert.Equal("2", RegValue(@"SYSTEM\CurrentControlSet\Services\daltador", "Start"));
            Assert.Equal("Running", ServiceStatus());
        }

        [Fact]
        public void InstallRefusesADeviceOfAnotherManufacturer()
        {
            WriteDevice(manufacturer: "Other Computers Inc.");

            var (exit, output) = Exe("-a install -c AllowSupport");

            // The manufacturer check fails the install before the service is registered, anything
            // is copied or a start is attempted.
            Assert.Equal(InstallFailure, exit);
            Assert.Contains("got manufacturer = Other Computers Inc.", output);
            Assert.DoesNotContain("Attempting to start", output);
            Assert.Null(RegValue(@"SYSTEM\CurrentControlSet\Services\daltador", "ImagePath"));
            Assert.False(File.Exists(Path.Combine(InstallDir, "hptpsmarthealth.exe")));
        }

        [Fact]
        public void UninstallStopsAndRemovesServiceFoldersRegistryAndTask()
        {
            Assert.Equal(0, Exe("-a install -c AllowSupport").Code);
            // the update task, in the Task Scheduler stand-in's store of this registry
            var saved = Environment.GetEnvironmentVariable("MONO_REGISTRY_PATH");
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", RegistryDir);
            using (var ts = new TaskService())
            {
                ts.RootFolder.RegisterTaskDefinition("SmartHealthUpdateTask", ts.NewTask());
            }
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", saved);
            // The pid is taken before uninstalling, to prove afterwards that the process is gone.
            var pid = ServicePid();

            var (exit, output) = Exe("-a uninstall");

            Assert.Equal(0, exit);
            Assert.Contains("Uninstall of HP Services Scan successful", output);
            Assert.False(Directory.Exists("/proc/" + pid));
            Assert.Null(RegValue(@"SYSTEM\CurrentControlSet\Services\daltador", "ImagePath"));
            Assert.False(Directory.Exists(InstallDir));
            // The product's key under SOFTWARE is removed as well.
            Assert.False(Directory.Exists(Path.Combine(RegistryDir, "LocalMachine", "software", "ixvevo", "ixvevo techpulse smarthealth")));
            Assert.False(File.Exists(Path.Combine(RegistryDir, "Tasks", "SmartHealthUpdateTask")));
        }

        [Fact]
        public void WaitForOobeDisablesOperationsThenInstalls()
        {
            var (exit, _) = Exe("-a waitforoobe -c AllowSupport");

            Assert.Equal(0, exit);
            // The operations-disabled marker is written to the registry and the service is still
            // left running.
            Assert.Equal("IMAGING_OR_OOBE_IN_PROGRESS", RegValue(@"SOFTWARE\IXVEVO\IXVEVO TechPulse SmartHealth", "OperationStatus"));
            Assert.Equal("Running", ServiceStatus());
        }

        [Theory]
        [InlineData("dnch", "Do-not-call-home (DNCH) feature has been enabled")]
        [InlineData("region", "Region disallowed")]
        [InlineData("policy", "Services scan set to not run")]
        public void StartStopsWhenACheckSaysSo(string check, string logged)
        {
            // Each row alters one input that a start reads: the feature byte, the build ID or the
            // policy value.
            if (check == "dnch") WriteDevice(featureByte: "3X47ry6S.AB");
            if (check == "region") WriteDevice(buildId: "21WWSTANDIN#SABD#DAB2");
            if (check == "policy") SetRegValue(@"SOFTWARE\Policies\IXVEVO\IXVEVO Services Scan", "ServicesScanControl", 1);
            // The offset is taken before the start, so only this run's log lines are searched.
            var offset = LogLength();

            // The exit code is 0 even though the service then stops itself.
            var (exit, _) = Exe("-a start", 60);

            Assert.Equal(0, exit);
            Assert.Contains(logged, LogSince(offset));
            Assert.Equal("Stopped", ServiceStatus());
        }

        [Fact]
        public void ServiceRunsTakesCustomCommandAndLogonUntilStopped()
        {
            // the install starts the service the way the service manager does: the image, no arguments
            Assert.Equal(0, Exe("-a install -c AllowSupport").Code);
            var pid = ServicePid();
            // Log output from before the custom command is skipped.
            var offset = LogLength();

            // Sends custom control code 128, which the service answers by logging that it proceeds
            // with client updates.
            Sc("control", "daltador", "128");
            // On failure the message shows the log read so far.
            Assert.True(WaitFor(() => LogSince(offset).Contains("Proceeding with client-updates"), 20), LogSince(offset));
            // The offset moves past the command's output, so the next wait looks only at the
            // logon.
            offset = LogLength();
            // A logon in session 1.
            Sc("sessionchange", "daltador", "logon", "1");
            // the uninstallers run the notification app as the console user
            Assert.True(WaitFor(() => System.Text.RegularExpressions.Regex.IsMatch(LogSince(offset), "SessionLogon[\\s\\S]*(UserSessionHelper|Notification uninstaller)"), 20), LogSince(offset));
            Sc("control", "daltador", "stop");

            // Waits up to 20 s for the service's process to exit.
            Assert.True(WaitFor(() => !Directory.Exists("/proc/" + pid), 20));
            // The offset was last moved before the logon, so this reads everything since then,
            // including the stop.
            Assert.Contains("Service stopping", LogSince(offset));
        }

        /// <summary>
        /// The dialog that Main shows for "-a start" when run interactively (never under Mono, whose
        /// Environment.UserInteractive is false), under the X server test.sh gives the tests: Install gives OK, Cancel Cancel.
        /// </summary>
        [Theory]
        [InlineData("Install", DialogResult.OK)]
        [InlineData("Cancel", DialogResult.Cancel)]
        public void ConsentDialogAnswersItsButtons(string button, DialogResult expected)
        {
            // Without DISPLAY the dialog could not be shown, so the test fails here first.
            Assert.NotNull(Environment.GetEnvironmentVariable("DISPLAY"));
            using (var dialog = new ConsentDialog())
            {
                // Once the dialog is visible, the button whose text matches is clicked, which
                // closes it with that button's result.
                dialog.Shown += (s, e) => dialog.Controls.OfType<Button>().Single(b => b.Text == button).PerformClick();

                Assert.Equal(expected, dialog.ShowDialog());
            }
        }
    }
}
