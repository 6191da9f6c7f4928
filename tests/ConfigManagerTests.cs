/*
 * Exercises the configuration singleton against the real local file, the machine registry and a
 * loopback HTTP server. Config builds a JSON document from the embedded default with two settings
 * overridden, and WriteLocal saves one as the local file. The tests then call LoadLocalData or
 * LoadDataWithUpdateIfAvailable and read back the typed manifest, the raw JSON and the stored
 * update time. Dispose removes the local file and the whole software key, so the next test starts
 * with no saved configuration and no update timing.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using IXVEVO.SmartHealth.ConfigManifest;
using IXVEVO.SmartHealthLib;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using Xunit;

namespace IXVEVO.Tests
{
    /// <summary>
    /// The configuration: the local file, else the embedded default, and updates downloaded when
    /// the update timing allows, taken only with the vendor's signature.
    /// </summary>
    public class ConfigManagerTests : IDisposable
    {
        /// <summary>
        /// One shared instance serves every test, so each check reloads it rather than relying on a
        /// fresh object.
        /// </summary>
        private readonly ConfigManager manager = ConfigManager.GetInstance();

        public void Dispose()
        {
            File.Delete(ConfigManager.LocalConfigFilePath);
            // Passing false stops DeleteSubKeyTree from throwing when the key is absent, so
            // cleanup also works after tests that never wrote it.
            Registry.LocalMachine.DeleteSubKeyTree(Constants.SHSoftwareHKLMSubKey, false);
        }

        /// <summary>The embedded default with some of its settings changed.</summary>
        internal static JObject Config(string defaultConsentBehavior, string updateEndpoint = "")
        {
            // The default is read from the library's own assembly, so the fixture always matches
            // the embedded configuration except for the two settings set below.
            using (Stream stream = typeof(ConfigManager).Assembly.GetManifestResourceStream(Constants.DefaultConfResourcePath))
            using (var reader = new StreamReader(stream))
            {
                JObject config = JObject.Parse(reader.ReadToEnd());
                config["SmartHealth"]["Configuration"]["DefaultConsentBehavior"] = defaultConsentBehavior;
                // Tests that must make no request keep the empty endpoint; the update test passes
                // its loopback URL instead.
                config["SmartHealth"]["Configuration"]["ConfigUpdateEndpoint"] = updateEndpoint;
                return config;
            }
        }

        private static void WriteLocal(JObject config)
        {
            // CreateDirectory does nothing when the folder exists, and it has to run first because
            // WriteAllText does not create missing folders.
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigManager.LocalConfigFilePath));
            File.WriteAllText(ConfigManager.LocalConfigFilePath, config.ToString());
        }

        [Fact]
        public void LocalFileIsLoadedWhenPresentElseTheDefault()
        {
            // With no local file, the load falls back to the embedded default, whose consent
            // behaviour is OldStyle.
            File.Delete(ConfigManager.LocalConfigFilePath);
            manager.LoadLocalData();
            Assert.Equal("OldStyle", manager.ManifestObject.Configuration.DefaultConsentBehavior);

            WriteLocal(Config("NewStyle"));
            // The flag is set before loading to show that a load clears it.
            manager.ConfigUpdateForConsentRulesProcessed = true;
            manager.LoadLocalData();
            Assert.Equal("NewStyle", manager.ManifestObject.Configuration.DefaultConsentBehavior);
            // The raw JSON is checked alongside the typed manifest, so both views are shown to
            // come from the same file.
            Assert.Equal("NewStyle", (string)manager.GetJsonObject().SelectToken("SmartHealth.Configuration.DefaultConsentBehavior"));
            Assert.False(manager.ConfigUpdateForConsentRulesProcessed);
        }

        [Fact]
        public void UpdateIsRequestedOnceTheNextAllowedTimeHasPassedAndRefusedUnsigned()
        {
            // Binding to port 0 lets the OS choose a free port; the listener is stopped at once so
            // HttpListener can take that number.
            var port = new TcpListener(IPAddress.Loopback, 0);
            port.Start();
            string url = $"http://127.0.0.1:{((IPEndPoint)port.LocalEndpoint).Port}/";
            port.Stop();
            int requests = 0;
            using (var server = new HttpListener())
            {
                server.Prefixes.Add(url);
                server.Start();
                // Each request is counted and answered with a NewStyle configuration whose
                // endpoint points back to this server.
                Task.Run(() =>
                {
                    while (server.IsListening)
                    {
                        HttpListenerContext context = server.GetContext();
                        requests++;
                        byte[] body = Encoding.UTF8.GetBytes(Config("NewStyle", url + "Config.json").ToString());
                        context.Response.OutputStream.Write(body, 0, body.Length);
                        context.Response.Close();
                    }
                });
                WriteLocal(Config("OldStyle", url + "Config.json"));
                manager.LoadLocalData();
                // A next allowed time one hour ahead must prevent any request; it is stored as a
                // round-trip ("O") string under the timing value.
                Registry.SetValue(ConfigUpdateCheckTiming.SERVICES_SCAN_KEYPATH, ConfigUpdateCheckTiming.CONFIG_UPDATE_NEXTIME_VALUE, DateTime.UtcNow.AddHours(1).ToString("O"));

                manager.LoadDataWithUpdateIfAvailable();
                Assert.Equal(0, requests);
                Assert.Equal("OldStyle", manager.ManifestObject.Configuration.DefaultConsentBehavior);

                // Requested once the time has passed; served without the vendor's signature, it is
                // refused: not loaded, not saved, and the next time is not moved on.
                Registry.SetValue(ConfigUpdateCheckTiming.SERVICES_SCAN_KEYPATH, ConfigUpdateCheckTiming.CONFIG_UPDATE_NEXTIME_VALUE, DateTime.UtcNow.AddMinutes(-1).ToString("O"));
                manager.LoadDataWithUpdateIfAvailable();
                Assert.Equal(1, requests);
                Assert.Equal("OldStyle", manager.ManifestObject.Configuration.DefaultConsentBehavior);
                Assert.Contains("OldStyle", File.ReadAllText(ConfigManager.LocalConfigFilePath));
                // The stored time, one minute in the past, is still in the past, which shows the
                // refused update did not move it forward.
                Assert.True(ConfigUpdateCheckTiming.ReadNextTimeAllowed() < DateTime.UtcNow);
                server.Stop();
            }
        }
    }
}
