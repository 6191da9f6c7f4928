/*
 * Checks three service-side pieces in-process: the Windows setup state read from the registry's
 * image state, the tray transition flag with its configuration switch, and the support telemetry
 * report. The setup check reads the state when it is built and again on
 * UpdateCurrentWindowsSetupState, which one test drives across a write made by a separate process.
 * The tray rules compare the entitlements a token grants with the device's own. The telemetry test
 * stands up a local HTTP listener for a single request and inspects the JSON body sent to it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using IXVEVO.SmartHealthLib;
using IXVEVO.SmartHealthLib.InsightsAgentTray;
using IXVEVO.SmartHealthLib.SetupState;
using IXVEVO.SmartHealthSupportTelemetry;
using IXVEVO.SmartHealthLib.Utils;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using Xunit;

namespace IXVEVO.Tests
{
    /// <summary>
    /// The Windows setup state the service waits for, the tray-visibility control and the support
    /// telemetry report.
    /// </summary>
    public class ServiceStateTests : IDisposable
    {
        private const string SetupKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Setup\State";
        private const string TouchpointPolicy = @"SOFTWARE\Policies\MellaDor\IXVEVO Touchpoint Manager";

        public void Dispose()
        {
            foreach (string key in new[] { SetupKey, TouchpointPolicy, @"SOFTWARE\Policies\IXVEVO\IXVEVO SmartHealth" })
            {
                Registry.LocalMachine.DeleteSubKeyTree(key, false);
            }
            File.Delete(ConfigManager.LocalConfigFilePath);
        }

        /// <summary>
        /// An image state of IMAGE_STATE_COMPLETE is reported as CUSTOM_WINDOWS_OOBE_COMPLETE,
        /// another known state passes through unchanged, and an unknown or missing value gives
        /// UNKNOWN.
        /// </summary>
        [Theory]
        [InlineData("IMAGE_STATE_COMPLETE", "CUSTOM_WINDOWS_OOBE_COMPLETE")]
        [InlineData("IMAGE_STATE_GENERALIZE_RESEAL_TO_OOBE", "IMAGE_STATE_GENERALIZE_RESEAL_TO_OOBE")]
        [InlineData("NOT_A_STATE", "UNKNOWN")]
        [InlineData(null, "UNKNOWN")]
        public void SetupStateComesFromTheImageStateAndOobe(string imageState, string expected)
        {
            if (imageState != null)
            {
                // Registry.SetValue with a full hive path creates the key when it is missing.
                Registry.SetValue(@"HKEY_LOCAL_MACHINE\" + SetupKey, "ImageState", imageState);
            }
            Assert.Equal(expected, new RegApiSetupStateCheck().SetupState.ToString());
        }

        [Fact]
        public void ARunningCheckSeesTheImageStateAnotherProcessWrites()
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(SetupKey))
            {
                key.SetValue("ImageState", "IMAGE_STATE_UNDEPLOYABLE");
            }
            // The state is read once, when the check is built.
            var check = new RegApiSetupStateCheck();
            Assert.Equal(WindowsSetupStateCheck.WindowsSetupState.IMAGE_STATE_UNDEPLOYABLE, check.SetupState);

            // The host preparation, a process of its own, writes IMAGE_STATE_COMPLETE.
            string exe = Path.Combine(Path.GetDirectoryName(typeof(ServiceStateTests).Assembly.Location), "cloudservers.exe");
            // Standard output is redirected and read to its end before WaitForExit, so the child
            // cannot stall on a full pipe.
            using (Process p = Process.Start(new ProcessStartInfo("mono", $"\"{exe}\" --setup") { UseShellExecute = false, RedirectStandardOutput = true }))
            {
                p.StandardOutput.ReadToEnd();
                p.WaitForExit();
            }
            // The check rereads only when asked; without this call it would still report the state
            // it read at construction.
            check.UpdateCurrentWindowsSetupState();
            // The completed image state maps to the OOBE-complete value, as in the theory above.
            Assert.Equal(WindowsSetupStateCheck.WindowsSetupState.CUSTOM_WINDOWS_OOBE_COMPLETE, check.SetupState);
        }

        [Fact]
        public void TrayTransitionFlagIsSetWhenTheTokenMovesTheDeviceBeyondSmartSupport()
        {
            // The one-list overload reads the device's entitlements from this policy value.
            Registry.SetValue(@"HKEY_LOCAL_MACHINE\" + TouchpointPolicy, "DeviceEntitlement", "Smart Support");
            // A token granting only what the device already has sets no flag, while one that adds
            // ActiveCare does.
            Assert.False(TrayVisibilityControl.ShouldSetTransitionFlag(new List<string> { "Smart Support" }));
            Assert.True(TrayVisibilityControl.ShouldSetTransitionFlag(new List<string> { "Smart Support", "ActiveCare" }));

            Assert.False(TrayVisibilityControl.IsTransitionFlagSet());
            // SetTransitionFlag reports success, and the flag then reads back as set.
            Assert.True(TrayVisibilityControl.SetTransitionFlag());
            Assert.True(TrayVisibilityControl.IsTransitionFlagSet());
        }

        [Theory]
        [InlineData("", "", false)]
        [InlineData("", "Smart Support", true)]
        [InlineData("Smart Support, ActiveCare", "Smart Support", true)]
        [InlineData("Smart Support", "ActiveCare", true)]
        public void TransitionRules(string device, string token, bool expected)
        {
            // Splits on ", " exactly. An empty string gives an empty list, because Split would
            // otherwise return a list holding one empty entry.
            List<string> List(string s) => s.Length == 0 ? new List<string>() : new List<string>(s.Split(new[] { ", " }, StringSplitOptions.None));
            // The token's list is passed first and the device's second.
            Assert.Equal(expected, TrayVisibilityControl.ShouldSetTransitionFlag(List(token), List(device)));
        }

        [Fact]
        public void TrayVisibilityControlIsAConfigurationSetting()
        {
            // With no local file, the switch is off after loading.
            File.Delete(ConfigManager.LocalConfigFilePath);
            // The configuration singleton keeps what it last loaded, so it must be reloaded after
            // every change to the file.
            ConfigManager.GetInstance().LoadLocalData();
            Assert.False(TrayVisibilityControl.IsTrayVisibilityControlEnabled());

            // Config("OldStyle") builds a whole configuration in ConfigManagerTests; only the
            // switch under SmartHealth.Configuration is set here.
            JObject config = ConfigManagerTests.Config("OldStyle");
            config["SmartHealth"]["Configuration"]["EnableSmartTrayTransitionControl"] = true;
            // The file's folder may not exist yet.
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigManager.LocalConfigFilePath));
            File.WriteAllText(ConfigManager.LocalConfigFilePath, config.ToString());
            ConfigManager.GetInstance().LoadLocalData();
            Assert.True(TrayVisibilityControl.IsTrayVisibilityControlEnabled());
        }

        [Fact]
        public void SupportTelemetrySendsTheFailedStepsToTheTelemetryUrl()
        {
            // Binding port 0 lets the system choose a free port, which is read off before the
            // listener stops so that HttpListener can take the same port.
            var port = new TcpListener(IPAddress.Loopback, 0);
            port.Start();
            string url = $"http://127.0.0.1:{((IPEndPoint)port.LocalEndpoint).Port}/";
            port.Stop();
            using (var server = new HttpListener())
            {
                server.Prefixes.Add(url);
                server.Start();
                // The server task answers one request only: it reads the body, closes the response
                // and parses the body as JSON.
                Task<JObject> received = Task.Run(() =>
                {
                    HttpListenerContext context = server.GetContext();
                    string body = new StreamReader(context.Request.InputStream).ReadToEnd();
                    context.Response.Close();
                    return JObject.Parse(body);
                });
                // The shared instance is enabled and pointed at the local listener.
                SupportTelemetry telemetry = SupportTelemetry.Instance;
                telemetry.TelemetrySupportConfig.IsTelemetrySupportEnabled = true;
                telemetry.TelemetrySupportConfig.TelemetryUrl = url + "telemetry";
                telemetry.ServiceMapData = "{\"service_map_data\":[]}";
                // One step succeeds and one fails, and the report names only the failed one.
                HelperFunctionsLib.SetTelemetryStatus("StepDone", true);
                HelperFunctionsLib.SetTelemetryStatus("StepFailed", false);

                Assert.True(telemetry.InitiateTelemetry());
                // Result blocks until the listener has received the report.
                JObject report = received.Result;
                Assert.False((bool)report["Steps"]["StepFailed"]);
                Assert.Null(report["Steps"]["StepDone"]);
                // The service map is sent as a string, not as nested JSON.
                Assert.Equal(telemetry.ServiceMapData, (string)report["ServiceMapData"]);
            }
        }
    }
}
