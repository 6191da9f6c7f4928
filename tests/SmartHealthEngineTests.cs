/*
 * Tests drive SmartHealthEngine and the classes around it against an HttpListener on loopback that
 * plays the cloud, with the configuration written as JSON to ConfigManager's local file and then
 * reloaded. Each test instance gets its own work folder, listener and registry policy values, and
 * Dispose closes the listener, unloads persisted watcher apps and deletes the keys, config files
 * and folder. Private fields and methods are reached through the reflection helpers Field and
 * Call. The constructor sets IgnoreDelayedStart before any engine is built, and each test that
 * needs manifest data calls LoadConfiguration before it calls into the engine.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using IXVEVO.SmartHealth;
using IXVEVO.SmartHealth.Consent;
using IXVEVO.SmartHealth.DeviceULR;
using IXVEVO.SmartHealthLib;
using IXVEVO.SmartHealthLib.Enums;
using IXVEVO.Watcher;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace IXVEVO.Tests
{
    /// <summary>
    /// The engine's jobs: the discovery query and its back-off, what lies behind the entitlement
    /// signature check (the watcher, one-shots, the popup decision), consent changes and updates,
    /// with the configuration in the local file and the cloud on loopback.
    /// </summary>
    public class SmartHealthEngineTests : IDisposable
    {
        /// <summary>
        /// Tests write CpinSupport and AllowSupport here, and read back the DiscoveryResponseCode
        /// and PinType values that the engine records.
        /// </summary>
        private const string PolicyConsent = @"SOFTWARE\Policies\IXVEVO\Consent";
        /// <summary>
        /// Holds the IgnoreDelayedStart value that the constructor writes; Dispose deletes the
        /// whole key.
        /// </summary>
        private const string SHPolicies = @"SOFTWARE\Policies\IXVEVO\IXVEVO SmartHealth";
        /// <summary>
        /// Downloads are staged under its FileDownload subfolder, which the tests check and
        /// sometimes clear; Dispose does not delete this folder.
        /// </summary>
        private static readonly string DataDir = Constants.SmartHealthTempPath;
        /// <summary>
        /// The "N" format gives 32 hex digits with no hyphens, so every instance has a folder of
        /// its own; every file path in the manifest points inside it.
        /// </summary>
        private readonly string work = Path.Combine(Path.GetTempPath(), "shengine-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// One listener per test instance, so the request counts seen by a test come only from that
        /// test.
        /// </summary>
        private readonly Loopback cloud = new Loopback();

        public SmartHealthEngineTests()
        {
            Directory.CreateDirectory(work);
            Directory.CreateDirectory(DataDir);
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(SHPolicies))
            {
                key.SetValue("IgnoreDelayedStart", "true");
            }
        }

        public void Dispose()
        {
            cloud.Dispose();
            // Clears the apps that PersistEntitledApps registered, so their file watchers cannot
            // ask the installer again during a later test.
            WatcherEngine.UnloadPersistedApps();
            foreach (string key in new[] { PolicyConsent, SHPolicies })
            {
                // Passing false means an absent key is not an error; not every test creates both
                // keys.
                Registry.LocalMachine.DeleteSubKeyTree(key, false);
            }
            foreach (string file in new[] { ConfigManager.LocalConfigFilePath, IXVEVO.SmartHealth.Enrollment.EnrollmentManager.EnrollmentConfigFilePath })
            {
                // File.Delete does not throw when the file is absent, which covers tests that
                // never write the enrollment file.
                File.Delete(file);
            }
            Directory.Delete(work, true);
        }

        /// <summary>A small cloud on loopback: records each request and answers with Respond.</summary>
        private sealed class Loopback : IDisposable
        {
            /// <summary>
            /// Requests are served one at a time on a background task started in the constructor.
            /// </summary>
            private readonly HttpListener listener = new HttpListener();
            public readonly string Url;
            /// <summary>
            /// Each entry is the request's absolute path and body; the queue is concurrent because
            /// the listener task adds entries while the test thread counts them.
            /// </summary>
            public readonly ConcurrentQueue<Tuple<string, string>> Requests = new ConcurrentQueue<Tuple<string, string>>();
            /// <summary>
            /// Read again for every request, so a test that replaces it changes the answer from the
            /// next request on; the default answers 404 with no body.
            /// </summary>
            public Action<HttpListenerContext> Respond = ctx => ctx.Response.StatusCode = 404;

            public Loopback()
            {
                // Port 0 lets the OS choose a free port; the probe is stopped so that HttpListener
                // can bind the same port, and the prefix ends in "/" as HttpListener requires.
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                Url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
                probe.Stop();
                listener.Prefixes.Add(Url);
                listener.Start();
                Task.Run(() =>
                {
                    while (listener.IsListening)
                    {
                        HttpListenerContext ctx;
                        // GetContext throws once Dispose closes the listener, which ends the loop.
                        try { ctx = listener.GetContext(); } catch { return; }
                        using (var reader = new StreamReader(ctx.Request.InputStream))
                        {
                            // The body is recorded before Respond runs, so a request still counts
                            // when the handler throws.
                            Requests.Enqueue(Tuple.Create(ctx.Request.Url.AbsolutePath, reader.ReadToEnd()));
                        }
                        // A throwing handler turns into a 500, and Close then sends whatever
                        // status and body were set.
                        try { Respond(ctx); } catch { ctx.Response.StatusCode = 500; }
                        ctx.Response.Close();
                    }
                });
            }

            public static void Send(HttpListenerContext ctx, string body, string version = null)
            {
                if (version != null)
                {
                    ctx.Response.AddHeader("x-amz-meta-version", version);
                }
                byte[] bytes = Encoding.UTF8.GetBytes(body);
                ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
            }

            /// <summary>
            /// Polls every 100 ms for seconds*10 rounds, so the default waits up to 20 s; it is
            /// true once at least count requests for the path have been recorded.
            /// </summary>
            public bool WaitFor(string path, int count = 1, int seconds = 20)
            {
                for (int i = 0; i < seconds * 10; i++)
                {
                    if (Requests.Count(r => r.Item1 == path) >= count)
                    {
                        return true;
                    }
                    Thread.Sleep(100);
                }
                return false;
            }

            /// <summary>
            /// Closing stops the listener, so the pending GetContext throws and the serving task
            /// returns.
            /// </summary>
            public void Dispose() => listener.Close();
        }

        /// <summary>
        /// Writes the local configuration: discovery and updates on loopback, one watched app
        /// (TechPulseClient, installed by tminstaller) for "Techpulse" and one one-shot app.
        /// </summary>
        private void LoadConfiguration(bool popupEnabled = true)
        {
            // This local function hides System.IO.File inside the method, which is why the write
            // below uses the full name; every Folder lies under the test's work folder.
            object File(string name, string folder) => new { FileName = name, Folder = Path.Combine(work, folder), Publisher = "IXVEVO Inc." };
            // The anonymous object is serialized with its property names as JSON keys, so these
            // names must match what ConfigManager reads; each URL is a loopback path that the
            // tests count requests for.
            var config = new
            {
                SmartHealth = new
                {
                    Configuration = new
                    {
                        DiscoveryServiceEndpoint = cloud.Url + "discovery",
                        UpdateEndpoint = cloud.Url + "update/hptpsmarthealth.exe",
                        EntitlementCheckInterval = 1440,
                        UpdateCheckInterval = 1440,
                        ShowTrayIconEntitlements = new[] { "*" },
                        HealthCheckerPopup = new
                        {
                            IsHealthCheckerPopupEnabled = popupEnabled,
                            AllowAllDomainDevices = true,
                            AllTenantsEnabled = true,
                            ReappearHCPopUpAfterDays = 30,
                            HCPopupEnabledCountries = new[] { "*" },
                            EntitlementSupport = new[] { "ActiveCare" }
                        }
                    },
                    Manifest = new
                    {
                        Entitlements = new[] { new { EntitlementName = "Techpulse", IncludedApps = new[] { new { Name = "TechPulseClient" } } } },
                        Apps = new[] { new { Name = "TechPulseClient", AppInstaller = "tminstaller", FileList = new[] { File("client.exe", "client") } } },
                        AppInstallers = new[] { new { Name = "tminstaller", DownloadURL = cloud.Url + "tminstaller.exe", FileInfo = File("tminstaller.exe", "installer"), CommandParams = "--silent" } },
                        OneShotEntitlements = new[] { new { EntitlementName = "OneShotX", IncludedOneShotApps = new[] { new { Name = "OneShotTool", AddToken = true } } } },
                        OneShotApps = new[] { new { Name = "OneShotTool", DownloadURL = cloud.Url + "oneshot.exe", FileInfo = File("oneshot.exe", "oneshot"), CommandParams = "",
                            AdditionalDownloadsV2 = new[] { new { Name = "OneShotLanguage", DownloadURL = cloud.Url + "files/en", FileInfo = File("oneshot-en.dll", "oneshot") } } } }
                    }
                }
            };
            // The file is written first and then reloaded, because the ConfigManager singleton
            // keeps what it loaded last, across tests too.
            System.IO.File.WriteAllText(ConfigManager.LocalConfigFilePath, JsonConvert.SerializeObject(config));
            ConfigManager.GetInstance().LoadLocalData();
        }

        /// <summary>A token as the discovery service issues it (header.claims.signature).</summary>
        private static string Token(params string[] services)
        {
            // Encodes as base64url, as JWT segments are: drop the "=" padding, then map "+" to "-"
            // and "/" to "_".
            string Part(object o) => Convert.ToBase64String(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(o))).TrimEnd('=').Replace('+', '-').Replace('/', '_');
            // The claims list the entitlements under service_name and expire one hour from now;
            // the fixed third segment keeps exactly two dots in the token, which a later assertion
            // counts.
            return Part(new { alg = "RS256" }) + "." + Part(new { service_name = services, tenant_id = "tenant-1", authority = "hptpm/dpin", exp = DateTimeOffset.UtcNow.AddHours(1).ToUnixTimeSeconds() }) + ".c2ln";
        }

        /// <summary>
        /// Serializing the object and parsing it again sends it through the same Deserialize path
        /// as a real discovery response; the one service carries a token for the given
        /// entitlements.
        /// </summary>
        private static DeviceULRResponsePayload Payload(string service, params string[] entitlements) =>
            DeviceULRResponsePayload.Deserialize(JsonConvert.SerializeObject(new
            {
                service_map_data = new[] { new { service_name = service, service_jwt_token = Token(entitlements), server_public_key = "c2VydmVy" } },
                discovery_signature_history = new { service_map_signature = "c2ln", signing_keys = new[] { new { public_key = "a2V5", public_key_signature = "c2ln" } } }
            }));

        /// <summary>
        /// A Type target means a static field and a null instance for GetValue; any other target is
        /// read as an instance of its own type.
        /// </summary>
        private static object Field(object target, string name) =>
            (target as Type ?? target.GetType()).GetField(name, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static | BindingFlags.Instance).GetValue(target is Type ? null : target);

        /// <summary>
        /// Same rule as Field; Invoke wraps any exception in TargetInvocationException, which the
        /// popup test catches, and returns null for void methods.
        /// </summary>
        private static object Call(object target, string name, params object[] args) =>
            (target as Type ?? target.GetType()).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static | BindingFlags.Instance).Invoke(target is Type ? null : target, args);

        /// <summary>
        /// With CpinSupport true the request goes out as CPIN and carries the enrollment pin; with
        /// false it goes out as DPIN without it.
        /// </summary>
        [Theory]
        [InlineData(true, "CPIN")]
        [InlineData(false, "DPIN")]
        public async Task DiscoveryAsksWithTheEnrollmentCpinWhenToggledOnElseWithTheDeviceAndRecordsTheCode(bool cpin, string pinType)
        {
            LoadConfiguration();
            // A 503 gives a result with no payload, so the test checks only what the request
            // carried and what was recorded.
            cloud.Respond = ctx => ctx.Response.StatusCode = 503;
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(PolicyConsent))
            {
                key.SetValue("CpinSupport", cpin.ToString());
            }
            // The enrollment file supplies the pin "CPIN-42", which the request body carries only
            // in the CPIN case.
            System.IO.File.WriteAllText(IXVEVO.SmartHealth.Enrollment.EnrollmentManager.EnrollmentConfigFilePath, "{\"enroll_config\":{\"pin\":\"CPIN-42\",\"server\":\"https://tenant.invalid\"}}");

            DeviceURLResponseResult result = await new SmartHealthEngine().GetEntitlements();

            Assert.Equal((ULRRequestType)Enum.Parse(typeof(ULRRequestType), pinType), result.RequestAuthority);
            Assert.Equal(503, result.ResponseCode);
            Assert.Null(result.ResponsePayload);
            // Single fails if GetEntitlements made anything other than exactly one discovery
            // request.
            JObject body = JObject.Parse(cloud.Requests.Single(r => r.Item1 == "/discovery").Item2);
            Assert.Equal(pinType, (string)body["pin_type"]);
            Assert.Equal(cpin, (string)body["pin"] == "CPIN-42");
        }

        [Fact]
        public void AnUnverifiedResponseIsRecordedAndBacksOffFourEightSixteenThirtyTwoMinutesThenADay()
        {
            LoadConfiguration();
            // A 200 whose signature chain cannot end at the vendor's root key (not shipped).
            cloud.Respond = ctx => Loopback.Send(ctx, JsonConvert.SerializeObject(new { service_map_data = new object[0], discovery_signature_history = new { service_map_signature = "c2ln", signing_keys = new[] { new { public_key = "a2V5", public_key_signature = "c2ln" } } } }));
            // Only the signature chain check fails; the 200 itself is answered normally.
            var engine = new SmartHealthEngine();

            // The query loop runs in the background, so the test polls for up to 100 × 100 ms = 10
            // s until _currentRetry reaches 1, then cancels the loop.
            Call(engine, "AsyncDSQueryWithRetry");
            for (int i = 0; i < 100 && (double)Field(engine, "_currentRetry") < 1; i++)
            {
                Thread.Sleep(100);
            }
            ((CancellationTokenSource)Field(engine, "cancellationTokenSource")).Cancel();

            // The 200 is recorded even though the response was then rejected.
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(PolicyConsent))
            {
                Assert.Equal(200, key.GetValue("DiscoveryResponseCode"));
            }
            // The failed verification took the first step (4 minutes); the next ones follow.
            Assert.Equal(1d, Field(engine, "_currentRetry"));
            // Each call advances the counter, and Select is lazy, so Assert.Equal's single
            // enumeration makes the five calls in order: 4 doubles to 8, 16 and 32, after which
            // the delay becomes 1440 minutes (one day) and stays there.
            Assert.Equal(new double[] { 8, 16, 32, 1440, 1440 }, Enumerable.Range(0, 5).Select(_ => engine.GetExponentialDelayForCounter()));
        }

        [Fact]
        public void APayloadMapsToTheManifestAppsWhoseWatcherHasTheInstallerRepairABrokenApp()
        {
            LoadConfiguration();
            // The body is not a signed binary, so every download from this cloud fails the
            // publisher check.
            cloud.Respond = ctx => Loopback.Send(ctx, "MZ unsigned installer");
            // The staged copy is removed first, so File.Exists later proves that this run
            // downloaded it.
            string staged = Path.Combine(DataDir, "FileDownload", "tminstaller.exe");
            string installed = Path.Combine(work, "installer", "tminstaller.exe");
            File.Delete(staged);

            // The token's "Techpulse" entitlement selects that manifest entitlement and, through
            // it, the one app it includes.
            List<WatchedApp> apps = SmartHealthEngine.MapDSPayloadToManifest(Payload("Techpulse", "Techpulse"), ConfigManager.GetInstance().ManifestObject, true);

            Assert.Equal(new[] { "TechPulseClient" }, apps.Select(a => a.ClientAppName));
            // The entitlement list of two items: every name and entitlement separate.
            var two = DeviceULRResponsePayload.Deserialize(JsonConvert.SerializeObject(new { service_map_data = new[] { new { service_name = "Smart Support", service_jwt_token = Token("Smart Support") }, new { service_name = "Techpulse", service_jwt_token = Token("Techpulse", "ProtectTrace") } } }));
            // The expected string holds each entitlement once, followed by ";", in service order:
            // "Smart Support;", then "Techpulse;" and "ProtectTrace;".
            Assert.Equal("Smart Support;Techpulse;ProtectTrace;", Call(new SmartHealthEngine(), "ParseServiceEntitlements", two));
            Assert.Equal("tminstaller", apps[0].Installer.Name);
            // Two dots mean the full three-part service token was handed to the installer.
            Assert.Equal(2, apps[0].Installer.Token.Split('.').Length - 1);
            // Persisting: the client's file is missing, so the installer is run to repair the app;
            // it downloads from the cloud and the publisher check refuses the unsigned download.
            WatcherEngine.PersistEntitledApps(CancellationToken.None);
            Assert.True(cloud.WaitFor("/tminstaller.exe"));
            // repairing stays 1 while a repair runs; the test waits up to 10 s for it to clear
            // before it checks the files.
            for (int i = 0; i < 100 && (int)Field(apps[0], "repairing") == 1; i++)
            {
                Thread.Sleep(100);
            }
            // The download is kept in staging but is not copied to the installer's folder.
            Assert.True(File.Exists(staged));
            Assert.False(File.Exists(installed));

            // The file that was missing at the start is watched too: once it is created (unsigned
            // here) and deleted again, the app is broken and the installer is asked again.
            string client = Path.Combine(work, "client", "client.exe");
            // Creating and then deleting the file makes the watcher see the app broken again, so a
            // second installer request is expected.
            File.WriteAllText(client, "client");
            File.Delete(client);
            Assert.True(cloud.WaitFor("/tminstaller.exe", 2));
        }

        [Fact]
        public void OneShotEntitlementsRunTheirInstallerWhoseUnsignedDownloadIsRefused()
        {
            LoadConfiguration();
            // The version header makes the offered one-shot version 2.0.0.0.
            cloud.Respond = ctx => Loopback.Send(ctx, "MZ unsigned one-shot", "2.0.0.0");
            string staged = Path.Combine(DataDir, "FileDownload", "oneshot.exe");
            File.Delete(staged);
            // The token carries "Techpulse" and "OneShotX"; only "OneShotX" matches a one-shot
            // entitlement in the manifest.
            DeviceULRResponsePayload payload = Payload("Techpulse", "Techpulse", "OneShotX");

            // The assertions follow with no wait, so the downloads must be done by the time this
            // call returns.
            SmartHealthEngine.ProcessOneShotEntitlements(payload);

            OneShotApp app = ConfigManager.OneShotApps.Single();
            // AddToken is true in the manifest, so the installer carries the service's token.
            Assert.Equal(payload.ServiceMapData[0].Jwt, app.Installer.Token);
            Assert.True(app.Installer.AddToken);
            // Exactly one request for the installer itself.
            Assert.Single(cloud.Requests, r => r.Item1 == "/oneshot.exe");
            Assert.True(File.Exists(staged));
            // Neither the installer nor its extra download (named otherwise than its URL) is put in place.
            Assert.Single(cloud.Requests, r => r.Item1 == "/files/en");
            // The one-shot folder stays empty: neither the refused installer nor its extra file is
            // copied there.
            Assert.Empty(Directory.GetFiles(Path.Combine(work, "oneshot")));
            // -1 is what remains when the installer never ran.
            Assert.Equal(-1, app.Installer.LastRunExitCode);
        }

        [Fact]
        public void AServiceWithNoInstallerAppLeavesTheNextServiceItsInstaller()
        {
            LoadConfiguration();
            cloud.Respond = ctx => Loopback.Send(ctx, "MZ unsigned installer");
            // "Smart Support" has no app in the manifest; "Techpulse" has the one tminstaller installs.
            var two = DeviceULRResponsePayload.Deserialize(JsonConvert.SerializeObject(new { service_map_data = new[] { new { service_name = "Smart Support", service_jwt_token = Token("Smart Support") }, new { service_name = "Techpulse", service_jwt_token = Token("Techpulse") } } }));

            // The first service has no app in the manifest; it must not stop the second service's
            // installer from being fetched.
            SmartHealthEngine.SendNewEntitlements(two);

            // The missing installer is fetched for Techpulse (and refused, unsigned).
            Assert.Single(cloud.Requests, r => r.Item1 == "/tminstaller.exe");
        }

        /// <summary>
        /// Needs no manifest: the Installer is built directly against the loopback URL.
        /// </summary>
        [Fact]
        public void AnInstalledMsiIsCheckedForANewerVersionThenDownloaded()
        {
            cloud.Respond = ctx => Loopback.Send(ctx, "unsigned msi", "2.0.0.0");
            string folder = Path.Combine(work, "msi");
            Directory.CreateDirectory(folder);
            // An existing file marks the MSI as installed, so InstallApp checks the server for a
            // newer version.
            File.WriteAllText(Path.Combine(folder, "tool.msi"), "msi");
            var installer = new Installer { Name = "MsiTool", DownloadURL = cloud.Url + "tool.msi", FileName = "tool.msi", Folder = folder, Publisher = "IXVEVO Inc." };

            // An MSI has no file version: the check and the download both ask the server (the
            // unsigned download is then refused).
            Assert.False(installer.InstallApp());
            // Two requests: one for the version check and one for the download.
            Assert.Equal(2, cloud.Requests.Count(r => r.Item1 == "/tool.msi"));
            // DataDir is not cleared by Dispose, so the staged MSI is removed here.
            File.Delete(Path.Combine(DataDir, "FileDownload", "tool.msi"));
        }

        /// <summary>
        /// Each row closes one gate, and the null row closes none; only that row expects the popup.
        /// </summary>
        [Theory]
        [InlineData(null, true)]
        [InlineData("DisabledByPolicy", false)]
        [InlineData("ActiveCareEnrolled", false)]
        [InlineData("PopupDisabledInConfig", false)]
        [InlineData("NoSupportConsent", false)]
        [InlineData("NoActiveCareEntitlement", false)]
        [InlineData("OldConsentModel", false)]
        [InlineData("NotLoggedOn", false)]
        [InlineData("RejectedForever", false)]
        public void TheTroubleshooterPopupIsLaunchedOnlyWhenEveryGateAllows(string closedGate, bool launched)
        {
            const string ServicesScanPolicy = @"SOFTWARE\Policies\IXVEVO\IXVEVO Services Scan";
            const string TouchpointManager = @"SOFTWARE\Policies\MellaDor\IXVEVO Touchpoint Manager";
            const string PopupConsent = @"SOFTWARE\Policies\IXVEVO\Notifications\ServicesScan\Consent";
            void Set(string key, string name, string value)
            {
                using (RegistryKey k = Registry.LocalMachine.CreateSubKey(key)) { k.SetValue(name, value); }
            }
            // The popup flag in the configuration is off only for the PopupDisabledInConfig row.
            LoadConfiguration(popupEnabled: closedGate != "PopupDisabledInConfig");
            // AllowSupport is always written, so the NoSupportConsent row differs from the others
            // by this value alone.
            Set(PolicyConsent, "AllowSupport", closedGate == "NoSupportConsent" ? "Rejected" : "Accepted");
            if (closedGate == "DisabledByPolicy") Set(ServicesScanPolicy, "DisableHealthCheckerPopup", "true");
            if (closedGate == "ActiveCareEnrolled") Set(TouchpointManager, "DeviceEntitlement", "ActiveCare");
            if (closedGate == "RejectedForever") Set(PopupConsent, "TroubleshooterPopupConsentState", "Rejected");
            // What the last token and the consent rules left behind.
            typeof(SmartHealthEngine).GetField("ServicePlans", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, new List<string> { closedGate == "NoActiveCareEntitlement" ? "Techpulse" : "ActiveCare" });
            // The consent model is set on the ConsentManager singleton by reflection, as the
            // consent rules would leave it.
            typeof(ConsentManager).GetField("consentModelForDevice", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(ConsentManager.GetInstance(), closedGate == "OldConsentModel" ? ConsentModel.OldConsentModel : ConsentModel.NewConsentModel);
            // When nobody is logged on the popup is not shown; RefirePopupOnLogon is then expected
            // to be set, which the last assertion checks.
            SmartHealthEngine.is_logged_on = closedGate != "NotLoggedOn";
            // Reset before the call so that the assertion sees only this call's effect.
            SmartHealthEngine.RefirePopupOnLogon = false;
            // stepStatuses belongs to a singleton, so it is cleared to keep a flag recorded by an
            // earlier row out of this one.
            var steps = (System.Collections.Concurrent.ConcurrentDictionary<string, bool>)Field(IXVEVO.SmartHealthSupportTelemetry.SupportTelemetry.Instance, "stepStatuses");
            steps.Clear();
            try
            {
                try
                {
                    // Invoked as an event handler with a null sender.
                    Call(new SmartHealthEngine(), "OnClientEnrollmentCheck", null, new OnEnrollmentCheckEventArgs("TechPulseClient"));
                }
                catch (TargetInvocationException e) when (e.InnerException is System.ComponentModel.Win32Exception
                    && !File.Exists(Path.Combine(Path.GetDirectoryName(typeof(SmartHealthEngine).Assembly.Location), "hpnotifications.exe")))
                {
                    // Starting the notification app fails only where it is not built beside the service.
                }

                // The engine records the popup as displayed just before it starts the notification,
                // whose first step is the machine-wide answer's key.
                Assert.Equal(launched, steps.TryGetValue("IsHCPopupDisplayed", out bool shown) && shown);
                // The consent key exists when the popup was launched, or when this row wrote it
                // itself.
                Assert.Equal(launched || closedGate == "RejectedForever", Registry.LocalMachine.OpenSubKey(PopupConsent) != null);
                Assert.Equal(closedGate == "NotLoggedOn", SmartHealthEngine.RefirePopupOnLogon);
            }
            finally
            {
                // In finally, so a failed assertion cannot leave a closed gate for the next row.
                foreach (string key in new[] { ServicesScanPolicy, TouchpointManager, PopupConsent })
                {
                    Registry.LocalMachine.DeleteSubKeyTree(key, false);
                }
                // This static flag is set back to true so the next row starts with it open.
                typeof(SmartHealthEngine).GetField("IsTroubleshooterPopupEnabled", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, true);
                SmartHealthEngine.RefirePopupOnLogon = false;
            }
        }

        [Fact]
        public void AConsentChangeStopsOperationsStartsTheDiscoveryLoopAndRecordsThePinType()
        {
            LoadConfiguration();
            // Every discovery answer is 503, so the loop keeps backing off and makes no second
            // request within the test's window.
            cloud.Respond = ctx => ctx.Response.StatusCode = 503;
            var engine = new SmartHealthEngine();
            // key? allows for the consent key not existing yet, which gives null.
            string PinType()
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(PolicyConsent)) { return key?.GetValue("PinType") as string; }
            }

            // A consent set that contains Support starts the engine and its discovery loop.
            Call(engine, "OnConsentChanged", null, new ConsentChangeEventArgs(new HashSet<ConsentStatus> { ConsentStatus.Support }));

            Assert.True(cloud.WaitFor("/discovery"));
            // The pin type is recorded in lower case.
            Assert.Equal("dpin", PinType());
            Assert.True((bool)Field(engine, "_isEngineRunning"));
            // The source is taken now, so the check after withdrawal is about this loop.
            var loop = (CancellationTokenSource)Field(engine, "cancellationTokenSource");

            // Consent withdrawn: the running loop is cancelled and none is started.
            Call(engine, "OnConsentChanged", null, new ConsentChangeEventArgs(new HashSet<ConsentStatus>()));

            // Withdrawal cancels that loop, clears the running flag and records "Rejected" as the
            // pin type.
            Assert.True(loop.IsCancellationRequested);
            Assert.False((bool)Field(engine, "_isEngineRunning"));
            Assert.Equal("Rejected", PinType());
            // A further 500 ms with still one discovery request shows that no new loop was
            // started.
            Thread.Sleep(500);
            Assert.Single(cloud.Requests, r => r.Item1 == "/discovery");
        }

        [Theory]
        [InlineData("99.0.0.0", 2)]
        [InlineData("0.0.0.1", 1)]
        public void TheUpdateCheckDownloadsANewerBinaryWhoseUnsignedFileIsNotPutInPlace(string offered, int requests)
        {
            LoadConfiguration();
            cloud.Respond = ctx => Loopback.Send(ctx, "MZ unsigned update", offered);
            // The running engine assembly must be left in place, with no .old copy beside it and
            // no copy in DataDir.
            string exe = typeof(SmartHealthEngine).Assembly.Location;
            // The static service name selects the build the engine acts as; it is set back to
            // empty in finally so other tests are unaffected.
            FieldInfo serviceName = typeof(hptpsmarthealth.Utils.HelperFunctions).GetField("_strServiceName", BindingFlags.NonPublic | BindingFlags.Static);
            // Run as hptpsmarthealth.exe (the services-scan build does not update itself).
            serviceName.SetValue(null, "daltador");
            try
            {
                SmartHealthEngine.CheckForSHUpdate();
            }
            finally
            {
                serviceName.SetValue(null, string.Empty);
            }

            Assert.Equal(requests, cloud.Requests.Count(r => r.Item1 == "/update/hptpsmarthealth.exe"));
            Assert.True(File.Exists(exe));
            Assert.False(File.Exists(exe + ".old"));
            Assert.False(File.Exists(Path.Combine(DataDir, Path.GetFileName(exe))));
        }

        [Fact]
        public void TheUpdateTaskSendsTheServiceItsUpdateCommandAndFollowsTheConfiguredInterval()
        {
            const string Name = "SmartHealthUpdateTaskTest";
            FieldInfo serviceName = typeof(hptpsmarthealth.Utils.HelperFunctions).GetField("_strServiceName", BindingFlags.NonPublic | BindingFlags.Static);
            serviceName.SetValue(null, "daltador");
            try
            {
                // Registering twice with the same interval must still leave one task with a single
                // action.
                SmartHealthEngine.RegisterUpdateTask(Name, 60);
                SmartHealthEngine.RegisterUpdateTask(Name, 60);
                using (var ts = new Microsoft.Win32.TaskScheduler.TaskService())
                using (var task = ts.FindTask(Name))
                {
                    var action = (Microsoft.Win32.TaskScheduler.ExecAction)task.Definition.Actions.Single();
                    Assert.Equal("cmd.exe", action.Path);
                    // The action sends the service the numeric value of
                    // LifeCycleState.BeginMonitoringUpdates as a custom control code.
                    Assert.Equal("/C sc control daltador " + (int)LifeCycleState.BeginMonitoringUpdates, action.Arguments);
                    // The repetition interval is the given number of minutes.
                    Assert.Equal(TimeSpan.FromMinutes(60), task.Definition.Triggers.Single().Repetition.Interval);
                }

                // A changed interval updates the task in place.
                SmartHealthEngine.RegisterUpdateTask(Name, 240);
                using (var ts = new Microsoft.Win32.TaskScheduler.TaskService())
                using (var task = ts.FindTask(Name))
                {
                    // Registering again with 240 changes only the interval and keeps the single
                    // action.
                    Assert.Equal(TimeSpan.FromMinutes(240), task.Definition.Triggers.Single().Repetition.Interval);
                    Assert.Single(task.Definition.Actions);
                }
            }
            finally
            {
                serviceName.SetValue(null, string.Empty);
                using (var ts = new Microsoft.Win32.TaskScheduler.TaskService())
                {
                    // Passing false means a task that is missing is not an error here.
                    ts.RootFolder.DeleteTask(Name, false);
                }
            }
        }
    }
}
