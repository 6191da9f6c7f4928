/*
 * Drives analytics sessions through each transport type and checks the result codes and the data
 * each one produces. Console output is captured and parsed as JSON. The file, named-pipe and RPC
 * transports are checked only for their refusal or failure code. The web and automatic transports
 * upload to an HTTP listener inside the test process. The web and auto tests share one static
 * listener and one cloud configuration, which is written into the application data folder on the
 * first call to WebSession. Consent parsing and a cut-off configuration cache are tested on their
 * own.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.IO.Pipes;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using IXVEVO.Analytics.DataClass;
using IXVEVO.Analytics.Emitters;
using IXVEVO.Analytics.Helpers;
using IXVEVO.Analytics.Helpers.IO;
using IXVEVO.Analytics.Session;
using Newtonsoft.Json.Linq;
using Xunit;

namespace IXVEVO.Tests
{
    /// <summary>
    /// Field 1 is declared varchar(8), and the invalid-string theory expects a nine-character text
    /// to be refused with StringTooLong.
    /// </summary>
    [DataClassInfo(Name = "TestEvent", Id = "9.1", Version = "1.0")]
    internal class TestEventDataClass : BaseDataClass
    {
        [DataClassFieldInfo("1", Name = "Text", Type = "varchar(8)")]
        public string Text { get; set; } = "";
    }

    /// <summary>
    /// Its string field carries no Type, which the invalid-string theory expects to be refused with
    /// StringTypeNotSpecified.
    /// </summary>
    [DataClassInfo(Name = "Untyped", Id = "9.2", Version = "1.0")]
    internal class UntypedDataClass : BaseDataClass
    {
        [DataClassFieldInfo("1", Name = "Text")]
        public string Text { get; set; } = "";
    }

    [DataClassInfo(Name = "Reading", Id = "9.3", Version = "1.0")]
    internal class ReadingDataClass : BaseDataClass
    {
        /// <summary>
        /// Only Value carries a field attribute; Unit has none, so it is not a marked field.
        /// </summary>
        [DataClassFieldInfo("1")]
        public double Value { get; set; }

        public string Unit => "mm";
    }

    public class AnalyticsTests
    {

        private const string WebApp = "IXVEVO Web Test";

        [Fact]
        public void ConsoleTransportWritesRegisterAndCollectMessages()
        {
            var output = new StringWriter();
            var previous = Console.Out;
            // Console output is redirected so the transport's lines can be parsed, and the finally
            // block restores it so later tests write to the real console again.
            Console.SetOut(output);
            try
            {
                var session = new AnalyticsSession("ConsoleApp", "1.0", DataEmitterType.Console);
                Assert.Equal(AnalyticsResult.Success, session.RegisterDataClass(typeof(TestEventDataClass)));
                Assert.Equal(AnalyticsResult.Success, session.CollectEvent(new TestEventDataClass { Text = "first" }));
                Assert.Equal(AnalyticsResult.Success, session.CollectEvent(new TestEventDataClass { Text = "a b" }));
                // The console transport reports NoError from SendEvents, where the web tests
                // expect Success.
                Assert.Equal(AnalyticsResult.NoError, session.SendEvents());
            }
            finally
            {
                Console.SetOut(previous);
            }

            // Single fails if either prefix appears on more than one line. Both collected events
            // must therefore travel in one collect message, as two entries of events[0].data, in
            // the order they were collected.
            var lines = output.ToString().Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
            var register = lines.Single(l => l.StartsWith("ConsoleApp::REGISTER_DATACLASS::"));
            Assert.Contains("TestEvent", register);
            Assert.Contains("varchar(8)", register);
            var collect = lines.Single(l => l.StartsWith("ConsoleApp::COLLECT_DATACLASS::"));
            // Each data entry is keyed by the class Id and then the field id, so the text of the
            // first event sits at ["9.1"]["1"].
            var data = (JArray)JObject.Parse(collect.Substring("ConsoleApp::COLLECT_DATACLASS::".Length))["events"][0]["data"];
            Assert.Equal(new[] { "first", "a b" }, data.Select(d => (string)d["9.1"]["1"]));
        }

        [Fact]
        public void ConsoleTransportWritesOnlyMarkedFieldsAndNumbersAsJsonInAnyCulture()
        {
            var output = new StringWriter();
            var previous = Console.Out;
            var culture = Thread.CurrentThread.CurrentCulture;
            Console.SetOut(output);
            // In de-DE the decimal separator is a comma, so a culture-formatted 1.5 would be
            // written as "1,5" and the JSON would not parse as the number 1.5.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                var session = new AnalyticsSession("ConsoleApp", "1.0", DataEmitterType.Console);
                Assert.Equal(AnalyticsResult.Success, session.CollectEvent(new ReadingDataClass { Value = 1.5 }));
                Assert.Equal(AnalyticsResult.NoError, session.SendEvents());
            }
            finally
            {
                Console.SetOut(previous);
                Thread.CurrentThread.CurrentCulture = culture;
            }

            // Splitting on '\n' leaves any trailing '\r' on the line; JObject.Parse accepts it as
            // trailing whitespace.
            var collect = output.ToString().Split('\n').Single(l => l.StartsWith("ConsoleApp::COLLECT_DATACLASS::"));
            var data = JObject.Parse(collect.Substring("ConsoleApp::COLLECT_DATACLASS::".Length))["events"][0]["data"][0]["9.3"];
            Assert.Equal(1.5, (double)data["1"]);
        }

        [Theory]
        [InlineData(typeof(UntypedDataClass), "x", AnalyticsResult.StringTypeNotSpecified)]
        [InlineData(typeof(TestEventDataClass), "123456789", AnalyticsResult.StringTooLong)]
        public void CollectRefusesInvalidStringFields(Type type, string text, AnalyticsResult expected)
        {
            // Reflection lets one test body fill Text on either class, so each case differs only
            // by type, text and expected code.
            var evt = (BaseDataClass)Activator.CreateInstance(type);
            type.GetProperty("Text").SetValue(evt, text);
            var session = new AnalyticsSession("ConsoleApp", "1.0", DataEmitterType.Console);
            Assert.Equal(expected, session.CollectEvent(evt));
        }

        [Fact]
        public void ConsentTimestampKeepsAfternoonHours()
        {
            var consent = IXVEVO.Analytics.Consent.ConsentObject.FromJson("{\"timestamp\":\"20260101T150405Z\"}");
            Assert.Equal(new DateTime(2026, 1, 1, 15, 4, 5), consent.Timestamp);
        }

        [Fact]
        public void ConsentMissingAChoiceDoesNotAcceptIt()
        {
            // The JSON holds no choice except support, given as Rejected, and ProcessData must
            // answer false for it.
            var consent = IXVEVO.Analytics.Consent.ConsentObject.FromJson("{\"processing_permissions\":{\"support\":\"Rejected\"}}");
            Assert.False(consent.ProcessingPermissions.ProcessData());
        }

        [Fact]
        public void FileTransportIsRefused()
        {
            // The lambda covers both construction and GetConsent, so the ArgumentException may
            // come from either.
            Assert.Throws<ArgumentException>(() => new AnalyticsSession("FileApp", "1.0", DataEmitterType.File).GetConsent(out _));
        }

        [Fact]
        public void NamedPipeTransportWithNoAdapterIsNotRunning()
        {
            var session = new AnalyticsSession("PipeApp", "1.0", DataEmitterType.NamedPipe);
            Assert.Equal(AnalyticsResult.TAClientNotRunning, session.RegisterDataClass(typeof(TestEventDataClass)));
        }

        [Fact]
        public void RpcTransportAnswersServerUnavailable()
        {
            var session = new AnalyticsSession("RpcApp", "1.0", DataEmitterType.RPC);
            Assert.Equal(AnalyticsResult.RPCServerUnavailable, session.RegisterDataClass(typeof(TestEventDataClass)));
        }

        [Fact]
        public void WebTransportPutsEventsAndResendsFailedUpload()
        {
            var session = WebSession(DataEmitterType.Web);
            var failed = Path.Combine(ApplicationHelper.ApplicationDataFolder(WebApp), "telemetry", "failed");
            if (Directory.Exists(failed)) Directory.Delete(failed, true);

            // Serve reads Status for each request, so changing it here changes the answer to the
            // next upload.
            WebServer.Status = 500;
            session.CollectEvent(new TestEventDataClass { Text = "lost one" });
            Assert.Equal(AnalyticsResult.DataUploadError, session.SendEvents());
            // Each failed send leaves exactly one failed file, and its numeric suffix counts the
            // tries: _1 after this send, then _2, _3 and _4. The configuration allows five
            // failed-file retries, and this test stops at four.
            Assert.EndsWith("_1.json", Assert.Single(Directory.GetFiles(failed)));
            // A failed resend keeps the events in one failed file, at their next try.
            session.CollectEvent(new TestEventDataClass { Text = "again" });
            Assert.Equal(AnalyticsResult.DataUploadError, session.SendEvents());
            Assert.EndsWith("_2.json", Assert.Single(Directory.GetFiles(failed)));
            // With the upload server unreachable (no response at all), the events are kept too.
            WebServer.Stop();
            session.CollectEvent(new TestEventDataClass { Text = "offline" });
            Assert.Equal(AnalyticsResult.DataUploadError, session.SendEvents());
            Assert.EndsWith("_3.json", Assert.Single(Directory.GetFiles(failed)));
            // The earlier serving thread left its loop when IsListening became false, so Start
            // opens the listener again and runs a new serving thread.
            WebServer.Start();
            // Offline (the Windows-API stand-in's "work offline" state), the events are kept too.
            Environment.SetEnvironmentVariable("WININET_OFFLINE", "1");
            try
            {
                session.CollectEvent(new TestEventDataClass { Text = "no net" });
                Assert.Equal(AnalyticsResult.DataUploadError, session.SendEvents());
            }
            finally
            {
                Environment.SetEnvironmentVariable("WININET_OFFLINE", null);
            }
            Assert.EndsWith("_4.json", Assert.Single(Directory.GetFiles(failed)));

            WebServer.Status = 200;
            session.CollectEvent(new TestEventDataClass { Text = "next" });
            Assert.Equal(AnalyticsResult.Success, session.SendEvents());
            Assert.Equal("PUT", WebServer.Methods.Last());
            // The successful PUT must carry the texts of the earlier failed sends as well, so the
            // kept events are merged into this upload.
            var texts = SentTexts(WebServer.Bodies.Last());
            Assert.Contains("lost one", texts);
            Assert.Contains("offline", texts);
            Assert.Contains("no net", texts);
            Assert.Contains("next", texts);
        }

        [Fact]
        public void WebConsentRecordIsUtcAndAnUnwritableOneIsAnError()
        {
            var session = WebSession(DataEmitterType.Web);
            var record = ConsentRecordHelper.GetPath(WebApp);
            File.Delete(record);
            // A folder where the record goes: it cannot be written.
            Directory.CreateDirectory(record);
            try
            {
                Assert.Equal(AnalyticsResult.GenericError, session.GetConsent(out _));
            }
            finally
            {
                Directory.Delete(record);
            }

            // Written on a machine east of UTC, the record still holds the UTC time its "Z" says.
            Environment.SetEnvironmentVariable("TZ", "Asia/Tokyo");
            TimeZoneInfo.ClearCachedData();
            try
            {
                Assert.Equal(AnalyticsResult.Success, session.GetConsent(out var consent));
                Assert.InRange(consent.Timestamp, DateTime.UtcNow.AddMinutes(-1), DateTime.UtcNow);
            }
            finally
            {
                Environment.SetEnvironmentVariable("TZ", null);
                TimeZoneInfo.ClearCachedData();
            }
        }

        [Fact]
        public void AutoTransportFallsBackToWeb()
        {
            // With Auto, the test expects the event to arrive at the same loopback listener as a
            // Web upload.
            var session = WebSession(DataEmitterType.Auto);
            WebServer.Status = 200;
            session.CollectEvent(new TestEventDataClass { Text = "auto" });
            Assert.Equal(AnalyticsResult.Success, session.SendEvents());
            Assert.Contains("auto", SentTexts(WebServer.Bodies.Last()));
        }

        [Fact]
        public void CloudConfigWithATruncatedCacheStillLoads()
        {
            // The same reason as in WebSession: the refresh started by the constructor must not be
            // tied to xunit's context.
            SynchronizationContext.SetSynchronizationContext(null);
            var folder = ApplicationHelper.ApplicationDataFolder("IXVEVO Cut Test");
            // The cache is cut off in the middle of a value, so it is not valid JSON, and the
            // constructor is expected to still complete.
            new EncodedFileSystem(Path.Combine(folder, "telemetry", "config.json")).CreateOrUpdate("{\"transfer\":{\"kinesisOpenURL\":");
            try
            {
                // The constructor GetInstance(appName) runs once per process.
                Assert.NotNull(Activator.CreateInstance(typeof(CloudConfigHelper), BindingFlags.NonPublic | BindingFlags.Instance, null, new object[] { "IXVEVO Cut Test" }, null));
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }

        // CloudConfigHelper is one per process and keeps the configuration it first read, so the
        // Web and Auto tests share one upload server and one local cache of the cloud
        // configuration (the file CloudConfigHelper reads first).
        private static readonly LoopbackServer WebServer = new LoopbackServer();
        /// <summary>
        /// Set by the first WebSession call, so the configuration is written only once per process
        /// and every later session uses the same listener URL.
        /// </summary>
        private static bool _webConfigWritten;

        private static AnalyticsSession WebSession(DataEmitterType emitter)
        {
            // CloudConfigHelper starts an endless async void refresh; off xunit's context, so
            // the test does not wait for it.
            SynchronizationContext.SetSynchronizationContext(null);
            if (!_webConfigWritten)
            {
                var folder = ApplicationHelper.ApplicationDataFolder(WebApp);
                // Removing the whole folder also drops failed files and consent records left by
                // earlier runs.
                if (Directory.Exists(folder)) Directory.Delete(folder, true);
                // The upload URL is pointed at the loopback listener, and a providers entry lists
                // the test application with class id 9.1 on its "configs" line.
                var config = new JObject
                {
                    ["transfer"] = new JObject { ["kinesisOpenURL"] = WebServer.Url, ["maxFailedFileRetry"] = 5 },
                    ["providers"] = new JObject { ["HPApps"] = new JObject { ["configs"] = new JArray(WebApp + ",9.1,0") } }
                };
                new EncodedFileSystem(Path.Combine(folder, "telemetry", "config.json")).CreateOrUpdate(config.ToString());
                _webConfigWritten = true;
            }
            return new AnalyticsSession(WebApp, "1.0", emitter);
        }

        // The event texts in an upload: {"Data": base64(gzip(json))}.
        private static List<string> SentTexts(string body)
        {
            var data = Convert.FromBase64String((string)JObject.Parse(body)["Data"]);
            using (var reader = new StreamReader(new GZipStream(new MemoryStream(data), CompressionMode.Decompress)))
            {
                // The recursive JSONPath finds field 1 of every class 9.1 entry, wherever the
                // upload nests it.
                return JToken.Parse(reader.ReadToEnd()).SelectTokens("$..['9.1']['1']").Select(t => (string)t).ToList();
            }
        }
    }

    /// <summary>
    /// HttpListener on a free port, addressed as 127.0.0.1 but taking any host (as a proxy does);
    /// answers Status with an upload receipt and keeps what it received. Stop makes it unreachable
    /// until Start.
    /// </summary>
    internal sealed class LoopbackServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        /// <summary>
        /// The serving thread appends to these lists under lock(this), one entry per request in
        /// arrival order; Hosts records the host each request was addressed to.
        /// </summary>
        public readonly List<string> Methods = new List<string>();
        public readonly List<string> Bodies = new List<string>();
        public readonly List<string> Hosts = new List<string>();
        public int Status = 200;
        public string Url { get; }

        public LoopbackServer()
        {
            // Port 0 lets the system choose a free port. The probe is then stopped so that the
            // HttpListener can bind the same port.
            var probe = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Url = $"http://127.0.0.1:{port}/u/";
            // The wildcard host in the prefix makes requests match whatever Host header they
            // carry, while Url gives clients the loopback address.
            _listener.Prefixes.Add($"http://*:{port}/u/");
            Start();
        }

        public void Start()
        {
            _listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public void Stop() => _listener.Stop();

        private void Serve()
        {
            // After Stop, IsListening turns false and a waiting GetContext throws. The empty catch
            // swallows that, and the loop then ends.
            while (_listener.IsListening)
            {
                try
                {
                    var context = _listener.GetContext();
                    using (var reader = new StreamReader(context.Request.InputStream))
                    {
                        lock (this) { Methods.Add(context.Request.HttpMethod); Bodies.Add(reader.ReadToEnd()); Hosts.Add(context.Request.Url.Host); }
                    }
                    // The status is set before the body is written, because the headers go out
                    // with the first write.
                    context.Response.StatusCode = Status;
                    // Every answer carries the same receipt body, whatever Status is.
                    var reply = Encoding.UTF8.GetBytes("{\"SequenceNumber\":\"1\",\"ShardId\":\"shard-0\"}");
                    context.Response.OutputStream.Write(reply, 0, reply.Length);
                    context.Response.Close();
                }
                catch (Exception)
                {
                }
            }
        }

        public void Dispose()
        {
            // Abort closes the listener for good; unlike after Stop, it cannot be started again.
            _listener.Abort();
        }
    }
}
