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
        private const string PolicyConsent = @"SOFTWARE\Policies\IXVEVO\Consent";
        private const string SHPolicies = @"SOFTWARE\Policies\IXVEVO\IXVEVO SmartHealth";
        private static readonly string DataDir = Constants.SmartHealthTempPath;
        private readonly string work = Path.Combine(Path.GetTempPath(), "shengine-" + Guid.NewGuid().ToString("N"));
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
            WatcherEngine.UnloadPersistedApps();
            foreach (string key in new[] { PolicyConsent, SHPolicies })
            {
                Registry.LocalMachine.DeleteSubKeyTree(key, false);
            }
            foreach (string file in new[] { ConfigManager.LocalConfigFilePath, IXVEVO.SmartHealth.Enrollment.EnrollmentManager.EnrollmentConfigFilePath })
            {
                File.Delete(file);
            }
            Directory.Delete(work, true);
        }

        /// <summary>A small cloud on loopback: records each request and answers with Respond.</summary>
        private sealed class Loopback : IDisposable
        {
            private readonly HttpListener listener = new HttpListener();
            public readonly string Url;
            public readonly ConcurrentQueue<Tuple<string, string>> Requests = new ConcurrentQueue<Tuple<string, string>>();
            public Action<HttpListenerContext> Respond = ctx => ctx.Response.StatusCode = 404;

            public Loopback()
            {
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
                        try { ctx = listener.GetContext(); } catch { return; }
                        using (var reader = new StreamReader(ctx.Request.InputStream))
                        {
                            Requests.Enqueue(Tuple.Create(ctx.Request.Url.AbsolutePath, reader.ReadToEnd()));
                        }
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

            public void Dispose() => listener.Close();
        }

        /// <summary>
        /// Writes the local configuration: discovery and updates on loopback, one watched app
        /// (TechPulseClient, installed by tminstaller) for "Techpulse" and one one-shot app.
        /// </summary>
        private void LoadConfiguration(bool popupEnabled = true)
        {
            object File(string name, string folder) => new { FileName = name, Folder = Path.Combine(work, folder), Publisher = "IXVEVO Inc." };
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
                        OneShotApps = new[] { new { Name = "OneShotTool", DownloadURL = cloud.Url + "oneshot.exe", FileInfo = File("oneshot.exe", "oneshot"), CommandParams = "" } }
                    }
                }
            };
            System.IO.File.WriteAllText(ConfigManager.LocalConfigFilePath, JsonConvert.SerializeObject(config));
            ConfigManager.GetInstance().LoadLocalData();
        }

        /// <summary>A token as the discovery service issues it (header.claims.signature).</summary>
        private static string Token(params string[] services)
        {
            string Part(object o) => Convert.ToBase64String(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(o))).TrimEnd('=').Replace('+', '-').Replace('/', '_');
            return Part(new { alg = "RS256" }) + "." + Part(new { service_name = services, tenant_id = "tenant-1", authority = "hptpm/dpin", exp = DateTimeOffset.UtcNow.AddHours(1).ToUnixTimeSeconds() }) + ".c2ln";
        }

        private static DeviceULRResponsePayload Payload(string service, params string[] entitlements) =>
            DeviceULRResponsePayload.Deserialize(JsonConvert.SerializeObject(new
            {
                service_map_data = new[] { new { service_name = service, service_jwt_token = Token(entitlements), server_public_key = "c2VydmVy" } },
                discovery_signature_history = new { service_map_signature = "c2ln", signing_keys = new[] { new { public_key = "a2V5", public_key_signature = "c2ln" } } }
            }));

        private static object Field(object target, string name) =>
            (target as Type ?? target.GetType()).GetField(name, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static | BindingFlags.Instance).GetValue(target is Type ? null : target);

        private static object Call(object target, string name, params object[] args) =>
            (target as Type ?? target.GetType()).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static | BindingFlags.Instance).Invoke(target is Type ? null : target, args);

        [Theory]
        [InlineData(true, "CPIN")]
        [InlineData(false, "DPIN")]
        public async Task DiscoveryAsksWithTheEnrollmentCpinWhenToggledOnElseWithTheDeviceAndRecordsTheCode(bool cpin, string pinType)
        {
            LoadConfiguration();
            cloud.Respond = ctx => ctx.Response.StatusCode = 503;
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(PolicyConsent))
            {
                key.SetValue("CpinSupport", cpin.ToString());
            }
            System.IO.File.WriteAllText(IXVEVO.SmartHealth.Enrollment.EnrollmentManager.EnrollmentConfigFilePath, "{\"enroll_config\":{\"pin\":\"CPIN-42\",\"server\":\"https://tenant.invalid\"}}");

            DeviceURLResponseResult result = await new SmartHealthEngine().GetEntitlements();

            Assert.Equal((ULRRequestType)Enum.Parse(typeof(ULRRequestType), pinType), result.RequestAuthority);
            Assert.Equal(503, result.ResponseCode);
            Assert.Null(result.ResponsePayload);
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
            var engine = new SmartHealthEngine();

            Call(engine, "AsyncDSQueryWithRetry");
            for (int i = 0; i < 100 && (double)Field(engine, "_currentRetry") < 1; i++)
            {
                Thread.Sleep(100);
            }
            ((CancellationTokenSource)Field(engine, "cancellationTokenSource")).Cancel();

            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(PolicyConsent))
            {
                Assert.Equal(200, key.GetValue("DiscoveryResponseCode"));
            }
            // The failed verification took the first step (4 minutes); the next ones follow.
            Assert.Equal(1d, Field(engine, "_currentRetry"));
            Assert.Equal(new double[] { 8, 16, 32, 1440, 1440 }, Enumerable.Range(0, 5).Select(_ => engine.GetExponentialDelayForCounter()));
        }
    }
}
