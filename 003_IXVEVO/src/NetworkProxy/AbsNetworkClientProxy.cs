/*
 * Sends one HTTP request to an endpoint by trying several proxy sources in priority order, then
 * falling back to a direct connection, with retry rounds spaced by a growing wait.
 * ExecuteHttpRequest and its async twin sort the proxy types and ask a helper for each type's
 * proxy URLs. For each URL they try a send without computer impersonation, then one with user
 * impersonation, then one with computer impersonation; the last two run only when their flags are
 * set. Every send builds a new HttpClient, copies the body and the request, and applies the
 * headers built once in the constructor. Both entry points throw InternetNotAvailableException up
 * front when NetWorkIdentifierUtils.Connected is false, and the sync path blocks on every wait and
 * send.
 */
using IXVEVO.NetworkProxy.Http.Headers;
using IXVEVO.NetworkProxy.Utils;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using IXVEVO.NetworkProxy.Helper;
using IXVEVO.NetworkProxy.Http;

namespace IXVEVO.NetworkProxy
{
    /// <summary>
    /// Subclasses reach the send logic through the protected internal ExecuteHttpRequest overloads,
    /// and the instance itself is handed to every WebProxyRequestHelper it creates.
    /// </summary>
    internal abstract class AbsNetworkClientProxy : IWebAuthProxy
    {
        public string PrependHttpToUriIfNeeded(string proxyEndpointUrl)
        {
            if (!proxyEndpointUrl.StartsWith("http", StringComparison.OrdinalIgnoreCase))
            {
                proxyEndpointUrl = proxyEndpointUrl.Insert(0, "http://");
            }
            return proxyEndpointUrl;
        }
        /// <summary>
        /// Lazily filled wait table, one slot per retry round, indexed by the zero-based round
        /// number.
        /// </summary>
        private IEnumerable<double> _exponentialDelayDataSet;
        /// <summary>
        /// Maps header names to values. The chosen constructor sets it once, and every send reads
        /// it; the builders shown always return a dictionary, which may be empty.
        /// </summary>
        private readonly Dictionary<string, IEnumerable<string>> _headerKeyValue;
        private static readonly log4net.ILog Log = IXVEVO.NetworkProxy.LogHelper.GetLogger(typeof(AbsNetworkClientProxy));
        /// <summary>
        /// Order used when ProxiesOrder is null: try every proxy source, then go direct.
        /// </summary>
        private static readonly IEnumerable<ProxiesType> _defaultProxiesTypes = new[] { ProxiesType.All, ProxiesType.DirectNoProxy };

        /// <summary>
        /// Priority list of proxy sources. SortProxiesOnPriority reorders a copy and never this
        /// value.
        /// </summary>
        public IEnumerable<ProxiesType> ProxiesOrder { get; set; }
        public bool UserAuthProxiesEnabled { get; set; }
        public bool ComputerAuthProxiesEnabled { get; set; }
        public IEnumerable<string> ProxiesEndpoint { get; set; }

        /// <summary>
        /// Applied to each per-send HttpClient, so it limits one send, not the whole retry run.
        /// </summary>
        public TimeSpan Timeout { get; set; } = TimeSpan.FromSeconds(10);
        /// <summary>
        /// Bounds of the wait table: slot 1 gets the minimum and the last slot gets the maximum.
        /// </summary>
        public TimeSpan MinExponentialDelay { get; set; } = TimeSpan.FromMinutes(1);
        public TimeSpan MaxExponentialDelay { get; set; } = TimeSpan.FromMinutes(3);
        /// <summary>
        /// Number of rounds over the sorted proxy types, and the length of the wait table.
        /// </summary>
        public uint RequestRetries { get; set; } = 1;


        /// <summary>
        /// Explicit interface members, visible only through an IWebAuthProxy reference; both are
        /// computed again on every access.
        /// </summary>
        uint IWebAuthProxy.ActiveSessionId => Utils.CurrentUserUtils.GetActiveSessionId();
        WindowsIdentity IWebAuthProxy.CurrentWindowsIdentity => WindowsIdentity.GetCurrent();
        protected Dictionary<string, IEnumerable<string>> RequestHeaders => _headerKeyValue;






        /// <summary>
        /// With a null list the typed builder yields a single Content-Type: application/json
        /// header; an empty list yields no headers.
        /// </summary>
        protected internal AbsNetworkClientProxy(IEnumerable<RequestHeaderType> requestedHeaders)
        {
            _headerKeyValue = GetHttpRequestHeader(requestedHeaders);
        }
        /// <summary>
        /// A null raw list yields no headers at all, so unlike the typed constructor no
        /// Content-Type default is added.
        /// </summary>
        protected internal AbsNetworkClientProxy(IEnumerable<RawRequestHeaderType> rawRequestedHeaders)
        {
            _headerKeyValue = GetHttpRequestHeader(rawRequestedHeaders);
        }



        /// <summary>
        /// Reads the active session id, then asks for that session's user token; the bool and
        /// safeToken are whatever WTSQueryUserToken produces for that id.
        /// </summary>
        bool IWebAuthProxy.GetWtsQueryToken(out uint activeSessionId, out SafeTokenHandle safeToken)
        {
            activeSessionId = Utils.CurrentUserUtils.GetActiveSessionId();
            return Utils.CurrentUserUtils.WTSQueryUserToken(activeSessionId, out safeToken);
        }






        /// <summary>
        /// Turns the round number into a whole-millisecond wait. With RequestRetries = 4 and the
        /// default bounds, round 2 gives 120000 ms. An index past the table's end gives 0 through
        /// ElementAtOrDefault.
        /// </summary>
        protected internal virtual int GetExponentialDuration(int failedAttempts)
        {
            // The delay table is built once, on first use. Later changes to RequestRetries or to
            // the delay bounds do not reach it.
            _exponentialDelayDataSet = _exponentialDelayDataSet ?? ExponentialDelayDataSet();
            return Convert.ToInt32(_exponentialDelayDataSet.ElementAtOrDefault(failedAttempts));
        }







        /// <summary>
        /// Sorts the proxy types, then runs retry rounds over them until one returns OK. Within a
        /// round every proxy type waits for that round's slot before it is tried, so with the
        /// default order [All, DirectNoProxy] the second round waits 60000 ms twice. Returns the
        /// last response seen, which may be non-OK or null.
        /// </summary>
        protected internal HttpResponseMessage ExecuteHttpRequest(string endpointUrl, HttpMethod requestType, HttpContent requestContent)
        {
            HttpResponseMessage response = null;

            // Sorted before the connectivity check, so the order stays fixed for the whole call
            // even if ProxiesOrder changes meanwhile.
            var sortedProxyOnPriority = SortProxiesOnPriority();
            if (NetWorkIdentifierUtils.Connected)
            {
                // failedAttempts starts at -1 and is pre-incremented, so the loop runs
                // RequestRetries times. With RequestRetries = 0 nothing is sent and null is
                // returned. Any non-null response that is not OK also stops the loop, because
                // another round only starts while response is null.
                for (int failedAttempts = -1; response == null && ++failedAttempts < RequestRetries;)
                {
                    foreach (var proxyType in sortedProxyOnPriority)
                    {
                        Log.Info($"Attempt '{failedAttempts + 1}'");
                        // Blocks the calling thread for the wait. In round 0 the slot is 0, so the
                        // first attempt starts at once.
                        Task.Delay(GetExponentialDuration(failedAttempts)).Wait();
                        response = ExecuteHttpRequest(proxyType, endpointUrl, requestType, requestContent);
                        // An OK from any proxy type ends the call; a non-OK or null response is
                        // overwritten by the next type's result.
                        if (response?.StatusCode == HttpStatusCode.OK) return response;
                    }
                }
            }
            else
            {
                // Thrown before any attempt when offline, so no request is built.
                throw new InternetNotAvailableException($"Network not Available, unable to request endpoint '{endpointUrl}'");
            }
            // Reached when the rounds run out; holds the last proxy type's response from the final
            // round, or null.
            return response;
        }

        /// <summary>
        /// Same ordering, waits and stop rules as ExecuteHttpRequest, but the waits and sends are
        /// awaited rather than blocked on.
        /// </summary>
        protected internal async Task<HttpResponseMessage> ExecuteHttpRequestAsync(string endpointUrl, HttpMethod requestType, HttpContent requestContent)
        {
            HttpResponseMessage response = null;

            var sortedProxyOnPriority = SortProxiesOnPriority();
            if (NetWorkIdentifierUtils.Connected)
            {
                // Same loop shape as the synchronous overload: RequestRetries rounds, and it stops
                // early on OK or on any non-null response.
                for (int failedAttempts = -1; response == null && ++failedAttempts < RequestRetries;)
                {
                    foreach (var proxyType in sortedProxyOnPriority)
                    {
                        Log.Info($"Attempt '{failedAttempts + 1}'");
                        // Awaited, so no thread is held during the wait.
                        await Task.Delay(GetExponentialDuration(failedAttempts));
                        response = await ExecuteHttpRequestAsync(proxyType, endpointUrl, requestType, requestContent);
                        if (response?.StatusCode == HttpStatusCode.OK) return response;
                    }
                }
            }
            else
            {
                throw new InternetNotAvailableException($"Network not Available, unable to request endpoint '{endpointUrl}'");
            }
            return response;
        }

        /// <summary>
        /// Tries every URL that the proxy source for proxyType returns, in list order, and stops at
        /// the first OK. For DirectNoProxy the entries only gate and label the attempts: each
        /// non-empty entry causes one direct send to endpointUrl. Any exception, including one from
        /// the proxy lookup, is logged, and the response gathered so far is returned.
        /// </summary>
        private HttpResponseMessage ExecuteHttpRequest(ProxiesType proxyType, string endpointUrl, HttpMethod requestType, HttpContent requestContent)
        {
            HttpResponseMessage response = null;
            try
            {
                // A null result from the lookup becomes an empty list, so the loop is skipped and
                // null is returned.
                var proxies = GetProxiesInstance(proxyType, endpointUrl) ?? new List<string>();

                foreach (var proxyEndpointUrl in proxies)
                {
                    // Blank entries are skipped without a send; a list of only blank entries
                    // leaves response null.
                    if (string.IsNullOrEmpty(proxyEndpointUrl))
                        continue;

                    if (proxyType == ProxiesType.DirectNoProxy)
                    {
                        Log.Info($"Accessing '{endpointUrl}' direct url.");
                    }
                    else
                    {
                        Log.Info($"Accessing '{proxyEndpointUrl}' proxy url.");
                    }
                    // Builds a fresh request for each entry. The send helpers attach its body
                    // later, and it is disposed once this entry is done.
                    using (var requestMessage = new HttpRequestMessage(requestType, endpointUrl))
                    {
                        if (proxyType == ProxiesType.DirectNoProxy)
                        {
                            // The proxy entry is ignored here; the request goes straight to
                            // endpointUrl.
                            response = SendDataViaDirectHttp(requestContent, requestMessage, endpointUrl);
                        }
                        else
                        {
                            // Tries up to three impersonation stages against this proxy URL.
                            response = SendDataViaProxies(requestContent, requestMessage, proxyEndpointUrl);
                        }
                        // A null response logs an empty status.
                        Log.Info(string.Format("'{0}' :: '{1}'", proxyEndpointUrl, response?.StatusCode));

                        if (response?.StatusCode == HttpStatusCode.OK)
                            return response;
                    }
                }
            }
            catch (Exception ex)
            {
                // Only the message is logged, and the caller just sees null or the response from
                // an earlier entry.
                Log.Error(ex.Message);
            }
            return response;
        }

        /// <summary>
        /// Async twin of the per-type loop above, with the same skip, stop and catch rules.
        /// </summary>
        private async Task<HttpResponseMessage> ExecuteHttpRequestAsync(ProxiesType proxyType, string endpointUrl, HttpMethod requestType, HttpContent requestContent)
        {
            HttpResponseMessage response = null;
            try
            {
                var proxies = GetProxiesInstance(proxyType, endpointUrl) ?? new List<string>();

                foreach (var proxyEndpointUrl in proxies)
                {
                    if (string.IsNullOrEmpty(proxyEndpointUrl))
                        continue;

                    if (proxyType == ProxiesType.DirectNoProxy)
                    {
                        Log.Info($"Accessing '{endpointUrl}' direct url.");
                    }
                    else
                    {
                        Log.Info($"Accessing '{proxyEndpointUrl}' proxy url.");
                    }
                    using (var requestMessage = new HttpRequestMessage(requestType, endpointUrl))
                    {
                        if (proxyType == ProxiesType.DirectNoProxy)
                        {
                            response = await SendDataViaDirectHttpAsync(requestContent, requestMessage, endpointUrl);
                        }
                        else
                        {
                            response = await SendDataViaProxiesAsync(requestContent, requestMessage, proxyEndpointUrl);
                        }
                        Log.Info(string.Format("'{0}' :: '{1}'", proxyEndpointUrl, response?.StatusCode));

                        if (response?.StatusCode == HttpStatusCode.OK)
                            return response;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message);
            }
            return response;
        }






        /// <summary>
        /// Builds the wait before each attempt, one slot per retry. Slot 0 stays 0, so the first
        /// attempt never waits. With RequestRetries = 4, a 1 minute minimum and a 3 minute maximum,
        /// the slots are [0, 60000, 120000, 180000] ms, where 120000 = (60000 + 180000) / 2.
        /// </summary>
        private IEnumerable<double> ExponentialDelayDataSet()
        {
            // Zero-filled, so RequestRetries = 0 gives an empty table and RequestRetries = 1 a
            // single zero slot.
            var result = new double[RequestRetries];
            // Slot 1 takes the minimum even when it is also the last slot. RequestRetries = 2
            // gives [0, 60000], and RequestRetries = 1 gives [0].
            for (var i = 1; i < result.Length; i++)
            {
                double currentExDelay;
                // Middle slots move halfway from the previous slot to the maximum. With
                // RequestRetries = 5 and the default bounds the slots are [0, 60000, 120000,
                // 150000, 180000].
                if (i == 1)
                    currentExDelay = MinExponentialDelay.TotalMilliseconds;
                else if (i == result.Length - 1)
                    currentExDelay = MaxExponentialDelay.TotalMilliseconds;
                else
                    currentExDelay = (result[i - 1] + MaxExponentialDelay.TotalMilliseconds) / 2;

                // Math.Max keeps the table non-decreasing even when the minimum exceeds the
                // maximum. With a 5 minute minimum, a 3 minute maximum and three slots, the table
                // is [0, 300000, 300000].
                result[i] = Math.Max(result[i - 1], currentExDelay);
            }
            return result;
        }

        /// <summary>
        /// Picks a helper for the proxy source and returns its proxy URLs; DirectNoProxy and any
        /// value not listed use DefaultWebClientHelper. A null list from the helper becomes an
        /// empty list, so the result is never null.
        /// </summary>
        private IEnumerable<string> GetProxiesInstance(ProxiesType proxyType, string endpointUrl)
        {
            AbsProxiesEnableHelper proxiesEnabler;
            switch (proxyType)
            {
                case ProxiesType.GPOEnabled:
                    proxiesEnabler = new GpoEnabledProxyHelper(endpointUrl);
                    break;
                case ProxiesType.UserIEEnabled:
                    proxiesEnabler = new UserIEEnabledProxyHelper(endpointUrl);
                    break;
                case ProxiesType.DaasEnabled:
                    proxiesEnabler = new DaasEnabledProxyHelper(endpointUrl);
                    break;
                case ProxiesType.All:
                    proxiesEnabler = new EnabledAllProxyHelper(endpointUrl);
                    break;
                case ProxiesType.DirectNoProxy:
                default:
                    proxiesEnabler = new DefaultWebClientHelper(endpointUrl);
                    break;
            }
            List<string> proxies = proxiesEnabler?.GetProxies() ?? new List<string>();
            // Only the log wording differs between the direct and proxied cases.
            if (proxyType == ProxiesType.DirectNoProxy)
            {
                Log.Info($"{proxiesEnabler.ProxiesType}, direct endpoint {string.Join(",", proxies)}");
            }
            else
            {
                Log.Info($"{proxiesEnabler.ProxiesType}, proxy list: {string.Join(",", proxies)}");
            }
            return proxies;
        }

        /// <summary>
        /// Returns a copy of the priority list with duplicates removed and DirectNoProxy moved or
        /// added to the end, exactly once. If All appears anywhere, the result is exactly [All,
        /// DirectNoProxy]. An empty ProxiesOrder gives [DirectNoProxy].
        /// </summary>
        private List<ProxiesType> SortProxiesOnPriority()
        {
            // Copying keeps ProxiesOrder itself unchanged by the swaps below.
            var proxyOnPriority = (ProxiesOrder?.ToList() ?? _defaultProxiesTypes.ToList()).ToList();

            // Distinct leaves at most one DirectNoProxy, so the swap below moves a single entry.
            proxyOnPriority = proxyOnPriority.Distinct().ToList();

            for (int i = 0; i < proxyOnPriority.Count; i++)
            {
                var proxyOfList = proxyOnPriority[i];

                if (proxyOfList == ProxiesType.All)
                {
                    proxyOnPriority = new[] { ProxiesType.All, ProxiesType.DirectNoProxy }.ToList();
                    break; //Do not spoil cake no point of process after finding the 'ALL' 
                }
                else if (proxyOfList == ProxiesType.DirectNoProxy)
                {
                    // Swaps rather than shifts, so the other entries can change order:
                    // [DirectNoProxy, GPOEnabled, UserIEEnabled] becomes [UserIEEnabled,
                    // GPOEnabled, DirectNoProxy].
                    proxyOnPriority[i] = proxyOnPriority[proxyOnPriority.Count - 1];
                    proxyOnPriority[proxyOnPriority.Count - 1] = ProxiesType.DirectNoProxy;
                    // The displaced entry has not been looked at yet, so this slot is looked at
                    // again.
                    if (i < proxyOnPriority.Count - 1) i--;
                }
            }
            // When DirectNoProxy was not listed it is appended, so the direct route is always
            // tried last.
            if (!proxyOnPriority.Contains(ProxiesType.DirectNoProxy))
                proxyOnPriority.Add(ProxiesType.DirectNoProxy);
            return proxyOnPriority;
        }

        /// <summary>
        /// Converts typed header entries into wire names and values. Null entries are skipped. An
        /// entry with null Values throws ArgumentNullException, and a second entry with the same
        /// name makes Dictionary.Add throw ArgumentException; either one aborts construction.
        /// </summary>
        private Dictionary<string, IEnumerable<string>> GetHttpRequestHeader(IEnumerable<RequestHeaderType> requestedHeaders)
        {
            var headers = new Dictionary<string, IEnumerable<string>>();
            //Add default request header content type
            if (requestedHeaders == null)
                requestedHeaders = new[] { new RequestHeaderType { Name = HttpRequestHeader.ContentType, Values = new[] { "application/json" } } };

            foreach (var requestType in requestedHeaders)
            {
                if (requestType is null)
                    continue;

                if (requestType.Values == null)
                    throw new ArgumentNullException($"{requestType.Name} value cannot be Null.");
                switch (requestType.Name)
                {
                    // These two enum members get their wire names spelled out, because ToString()
                    // would give the enum identifier instead; the others get a hyphen before each
                    // inner capital (AcceptEncoding: Accept-Encoding).
                    case HttpRequestHeader.ContentType:
                        headers.Add("Content-Type", requestType.Values);
                        break;
                    case HttpRequestHeader.UserAgent:
                        headers.Add("User-Agent", requestType.Values);
                        break;
                    default:
                        // IfModifiedSince, for example, becomes If-Modified-Since; the pattern
                        // only splits where a lowercase letter meets an uppercase one.
                        headers.Add(Regex.Replace(requestType.Name.ToString(), "(?<=[a-z])(?=[A-Z])", "-"), requestType.Values);
                        break;
                }
            }
            return headers;
        }
        /// <summary>
        /// Keeps each raw name as given, with no renaming. Null entries are skipped, null Values
        /// throws, and a repeated name throws from Dictionary.Add.
        /// </summary>
        private Dictionary<string, IEnumerable<string>> GetHttpRequestHeader(IEnumerable<RawRequestHeaderType> requestedHeaders)
        {
            var headers = new Dictionary<string, IEnumerable<string>>();
            if (requestedHeaders != null)
                foreach (var requestType in requestedHeaders)
                {
                    if (requestType is null)
                        continue;
                    if (requestType.Values == null)
                        throw new ArgumentNullException(requestType.Name + " value cannot be Null.");
                    headers.Add(requestType.Name.ToString(), requestType.Values);
                }
            return headers;
        }

        /// <summary>
        /// Copies the configured headers onto one send: content headers onto the body copy, and all
        /// others onto the client's DefaultRequestHeaders, whose Add validates them.
        /// </summary>
        private void UpdateHeaderToClientRequest(HttpClient httpClient, HttpContent content)
        {
            foreach (var header in _headerKeyValue ?? Enumerable.Empty<KeyValuePair<string, IEnumerable<string>>>())
            {
                // Content headers (Content-Type) are refused on the request's headers: they go on
                // the body unless it has its own, and are left out of a send without a body.
                if (header.Key.StartsWith("Content-", StringComparison.OrdinalIgnoreCase))
                {
                    // A header already on the caller's body wins over the configured one, so a
                    // body sent as text/plain keeps text/plain.
                    if (content != null && !content.Headers.Contains(header.Key))
                        content.Headers.Add(header.Key, header.Value);
                }
                else
                    httpClient.DefaultRequestHeaders.Add(header.Key, header.Value);
            }
        }

        /// <summary>
        /// Copies method, URI, version, properties and headers into a new message. HttpClient
        /// refuses to send the same message instance twice, so each send gets its own copy while
        /// requestMessage is reused across the three proxy stages. The body object is shared, not
        /// copied.
        /// </summary>
        private HttpRequestMessage CloneHttpRequestMessage(HttpRequestMessage request)
        {
            var clone = new HttpRequestMessage(request.Method, request.RequestUri)
            {
                Content = request.Content,
                Version = request.Version
            };

            foreach (var prop in request.Properties)
            {
                clone.Properties.Add(prop);
            }

            foreach (var header in request.Headers)
            {
                // Headers are copied without format checks, so values already present on the
                // source are not rejected here.
                clone.Headers.TryAddWithoutValidation(header.Key, header.Value);
            }

            return clone;
        }

        /// <summary>
        /// Buffers the whole body in memory and wraps it in a new StreamContent with the same
        /// headers, so each send gets its own unread body; null stays null for bodyless requests.
        /// The source is read again on every call, and the copy blocks on Wait even when called
        /// from the async path.
        /// </summary>
        private HttpContent CloneHttpContent(HttpContent content)
        {
            if (content == null)
                return null;

            var ms = new MemoryStream();
            content.CopyToAsync(ms).Wait();
            // Copying leaves the stream at its end; resetting to 0 lets the send read it from the
            // start.
            ms.Position = 0;

            var cloneContent = new StreamContent(ms);

            foreach (var header in content.Headers)
            {
                cloneContent.Headers.Add(header.Key, header.Value);
            }

            return cloneContent;
        }

        /// <summary>
        /// Tries one proxy URL in up to three stages and returns the first OK. Non-OK responses
        /// from stages one and two are disposed before moving on. With both auth flags off, a 407
        /// from stage one ends as null, because the disabled stages return null. The last stage's
        /// result is returned as is, OK or not.
        /// </summary>
        private HttpResponseMessage SendDataViaProxies(HttpContent requestContent,
            HttpRequestMessage requestMessage,
            string proxyEndpointUrl)
        {
            // Gives the proxy value a scheme so it parses as an absolute URI when
            // ProcessHttpRequest sets it as BaseAddress.
            proxyEndpointUrl = PrependHttpToUriIfNeeded(proxyEndpointUrl);
            var processMessage = SendDataViaWithoutComputerAuthProxy(requestContent, requestMessage, proxyEndpointUrl);
            if (processMessage != null && processMessage.StatusCode == HttpStatusCode.OK)
            {
                return processMessage;
            }
            processMessage?.Dispose();

            // Returns null at once when UserAuthProxiesEnabled is false.
            processMessage = SendDataViaUserAuthProxy(requestContent, requestMessage, proxyEndpointUrl);
            if (processMessage != null && processMessage.StatusCode == HttpStatusCode.OK)
            {
                return processMessage;
            }
            processMessage?.Dispose();

            // Returns null when ComputerAuthProxiesEnabled is false, and that null is then the
            // overall result.
            processMessage = SendDataViaComputerAuthProxy(requestContent, requestMessage, proxyEndpointUrl);

            return processMessage;

        }

        /// <summary>
        /// Async twin of SendDataViaProxies, with the same stage order and disposal;
        /// SendDataViaProxyAsync takes the place of SendDataViaWithoutComputerAuthProxy.
        /// </summary>
        private async Task<HttpResponseMessage> SendDataViaProxiesAsync(HttpContent requestContent,
            HttpRequestMessage requestMessage,
            string proxyEndpointUrl)
        {
            proxyEndpointUrl = PrependHttpToUriIfNeeded(proxyEndpointUrl);
            var processMessage = await SendDataViaProxyAsync(requestContent, requestMessage, proxyEndpointUrl);
            if (processMessage != null && processMessage.StatusCode == HttpStatusCode.OK)
            {
                return processMessage;
            }
            processMessage?.Dispose();

            processMessage = await SendDataViaUserAuthProxyAsync(requestContent, requestMessage, proxyEndpointUrl);
            if (processMessage != null && processMessage.StatusCode == HttpStatusCode.OK)
            {
                return processMessage;
            }
            processMessage?.Dispose();

            processMessage = await SendDataViaComputerAuthProxyAsync(requestContent, requestMessage, proxyEndpointUrl);

            return processMessage;
        }

        /// <summary>
        /// Sends through the proxy after calling WithUserImpersonation on a WebProxyRequestHelper,
        /// but only when UserAuthProxiesEnabled is set; otherwise it returns null without sending.
        /// The helper is disposed right after the send, while the response is returned. Any
        /// exception, including InternetNotAvailableException from ProcessHttpRequest, is logged
        /// and turned into null.
        /// </summary>
        private HttpResponseMessage SendDataViaUserAuthProxy(HttpContent requestContent,
                                                             HttpRequestMessage requestMessage,
                                                             string proxyEndpointUrl)
        {
            HttpResponseMessage proxyResponse = null;
            try
            {
                Log.Info($"Use Auth-Proxy enabled status :: {UserAuthProxiesEnabled}");
                if (UserAuthProxiesEnabled)
                {
                    using (var sendWebProxyRequestHelper
                                    = new WebProxyRequestHelper(this, proxyEndpointUrl, true))
                    {
                        sendWebProxyRequestHelper.WithUserImpersonation();
                        proxyResponse = ProcessHttpRequest(requestMessage, requestContent, proxyEndpointUrl, true);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error("Error occured while sending data using User Auth-Proxy");
                Log.Error(ex.Message);
            }
            return proxyResponse;
        }
        /// <summary>
        /// Async twin of the user stage. Its endpointUrl parameter receives the proxy URL from
        /// SendDataViaProxiesAsync, and the send is awaited inside the using block, so the helper
        /// is disposed only after the response arrives.
        /// </summary>
        private async Task<HttpResponseMessage> SendDataViaUserAuthProxyAsync(HttpContent requestContent,
                                                             HttpRequestMessage requestMessage,
                                                             string endpointUrl)
        {
            HttpResponseMessage proxyResponse = null;
            try
            {
                Log.Info($"Use Auth-Proxy enabled status :: {UserAuthProxiesEnabled}");
                if (UserAuthProxiesEnabled)
                {
                    using (var sendWebProxyRequestHelper
                                    = new WebProxyRequestHelper(this, endpointUrl, true))
                    {
                        sendWebProxyRequestHelper.WithUserImpersonation();
                        proxyResponse = await ProcessHttpRequestAsync(requestMessage, requestContent, endpointUrl, true);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error("Error occured while sending data using User Auth-Proxy");
                Log.Error(ex.Message);
            }
            return proxyResponse;
        }

        /// <summary>
        /// Same shape as the user stage, but gated by ComputerAuthProxiesEnabled and calling
        /// WithComputerImpersonation. On failure the whole exception is logged, not only its
        /// message.
        /// </summary>
        private HttpResponseMessage SendDataViaComputerAuthProxy(HttpContent requestContent,
            HttpRequestMessage requestMessage,
            string proxyEndpointUrl)
        {
            HttpResponseMessage proxyResponse = null;
            try
            {
                if (ComputerAuthProxiesEnabled)
                {
                    using (var sendWebProxyRequestHelper
                                    = new WebProxyRequestHelper(this, proxyEndpointUrl, true))
                    {
                        sendWebProxyRequestHelper.WithComputerImpersonation();
                        proxyResponse = ProcessHttpRequest(requestMessage, requestContent, proxyEndpointUrl, true);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error("Error occured while sending data using Computer Auth-Proxy");
                Log.Error(ex);
            }
            return proxyResponse;
        }

        /// <summary>
        /// Async twin of the computer stage; the helper stays alive until the awaited send
        /// completes.
        /// </summary>
        private async Task<HttpResponseMessage> SendDataViaComputerAuthProxyAsync(HttpContent requestContent,
                                                                    HttpRequestMessage requestMessage,
                                                                    string proxyEndpointUrl)
        {
            HttpResponseMessage proxyResponse = null;
            try
            {
                if (ComputerAuthProxiesEnabled)
                {
                    using (var sendWebProxyRequestHelper
                                    = new WebProxyRequestHelper(this, proxyEndpointUrl, true))
                    {
                        sendWebProxyRequestHelper.WithComputerImpersonation();
                        proxyResponse = await ProcessHttpRequestAsync(requestMessage, requestContent, proxyEndpointUrl, true);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error("Error occured while sending data using Computer Auth-Proxy");
                Log.Error(ex);
            }
            return proxyResponse;
        }

        /// <summary>
        /// First proxy stage, run for every proxy URL with no enable flag. Its helper is built
        /// without the third constructor argument that the two auth stages pass as true. Exceptions
        /// are logged by message and give null.
        /// </summary>
        private HttpResponseMessage SendDataViaWithoutComputerAuthProxy(HttpContent requestContent,
            HttpRequestMessage requestMessage,
            string proxyEndpointUrl)
        {
            HttpResponseMessage proxyResponse = null;
            try
            {
                requestMessage.Content = CloneHttpContent(requestContent);

                using (var sendWebProxyRequestHelper
                    = new WebProxyRequestHelper(this, proxyEndpointUrl))
                {
                    sendWebProxyRequestHelper.WithoutComputerImpersonation();
                    proxyResponse = ProcessHttpRequest(requestMessage, requestContent, proxyEndpointUrl, true);
                }
            }
            catch (Exception ex)
            {
                Log.Error("Error occured while sending data without using Computer Auth-Proxy");
                Log.Error(ex.Message);
            }
            return proxyResponse;
        }

        /// <summary>
        /// Async twin of SendDataViaWithoutComputerAuthProxy, with the same rules.
        /// </summary>
        private async Task<HttpResponseMessage> SendDataViaProxyAsync(HttpContent requestContent,
                                                        HttpRequestMessage requestMessage,
                                                        string proxyEndpointUrl)
        {
            HttpResponseMessage proxyResponse = null;
            try
            {
                requestMessage.Content = CloneHttpContent(requestContent);

                using (var sendWebProxyRequestHelper
                    = new WebProxyRequestHelper(this, proxyEndpointUrl))
                {
                    sendWebProxyRequestHelper.WithoutComputerImpersonation();
                    proxyResponse = await ProcessHttpRequestAsync(requestMessage, requestContent, proxyEndpointUrl, true);
                }
            }
            catch (Exception ex)
            {
                Log.Error("Error occured while sending data via proxy");
                Log.Error(ex.Message);
            }
            return proxyResponse;
        }

        /// <summary>
        /// Sends with the handler's proxy turned off, and endpointUrl becomes the client's
        /// BaseAddress. Failures, going offline included, are logged in full and give null.
        /// </summary>
        private HttpResponseMessage SendDataViaDirectHttp(HttpContent requestContent,
            HttpRequestMessage requestMessage,
            string endpointUrl)
        {
            HttpResponseMessage proxyResponse = null;
            try
            {
                proxyResponse = ProcessHttpRequest(requestMessage, requestContent, endpointUrl, false);
            }
            catch (Exception ex)
            {
                Log.Error("Error occured while sending data using Direct Http.");
                Log.Error(ex);
            }
            return proxyResponse;
        }
        /// <summary>
        /// Async twin of the direct send, with the same catch rule.
        /// </summary>
        private async Task<HttpResponseMessage> SendDataViaDirectHttpAsync(HttpContent requestContent,
            HttpRequestMessage requestMessage,
            string endpointUrl)
        {
            HttpResponseMessage proxyResponse = null;
            try
            {
                proxyResponse = await ProcessHttpRequestAsync(requestMessage, requestContent, endpointUrl, false);
            }
            catch (Exception ex)
            {
                Log.Error("Error occured while sending data using Direct Http.");
                Log.Error(ex);
            }
            return proxyResponse;
        }

        /// <summary>
        /// useProxy = false turns proxy use off on the handler, which makes the send go direct.
        /// With true, the handler is given the proxy that WebProxyRequestHelper has just set. A
        /// fresh HttpClient and handler are made and disposed for every send. The blocking .Result
        /// rethrows failures wrapped in AggregateException.
        /// </summary>
        private HttpResponseMessage ProcessHttpRequest(HttpRequestMessage requestMessage,
          HttpContent requestContent, string endpoint, bool useProxy)
        {
            HttpResponseMessage proxyResponse;
            // Checked again on every send, so losing the network mid-run throws here; every caller
            // shown catches it and turns it into null.
            if (NetWorkIdentifierUtils.Connected)
            {
                // Attaches a fresh body copy for every send, because an earlier stage may have
                // read the previous one; CloneHttpRequestMessage then shares this copy with the
                // message actually sent.
                requestMessage.Content = CloneHttpContent(requestContent);
                if (useProxy)
                {
                    // The true argument makes the client dispose the handler along with itself.
                    using (var httpClient = new HttpClient(new HttpClientHandler() { Proxy = WebRequest.DefaultWebProxy }, true))
                    {
                        // For proxied sends endpoint is the proxy URL. HttpClient applies
                        // BaseAddress only to a relative request URI, so an absolute endpointUrl
                        // is sent unchanged.
                        httpClient.BaseAddress = new Uri(endpoint);
                        httpClient.Timeout = Timeout;
                        // Configured headers go on DefaultRequestHeaders of the per-send client
                        // (content headers on this send's body copy), so they never carry over
                        // between sends.
                        UpdateHeaderToClientRequest(httpClient, requestMessage.Content);
                        Log.Info(string.Format("BaseAddress :: '{0}' url.", httpClient.BaseAddress));
                        Log.Info(string.Format("Timeout :: '{0}'.", httpClient.Timeout));
                        // Blocks this thread until the send completes; sending a copy leaves
                        // requestMessage free for the next stage.
                        proxyResponse = httpClient.SendAsync(CloneHttpRequestMessage(requestMessage)).Result;
                    }
                }
                else
                {
                    // UseProxy = false bypasses every proxy, the system default included.
                    using (var httpClient = new HttpClient(new HttpClientHandler() { UseProxy = false }, true))
                    {
                        httpClient.BaseAddress = new Uri(endpoint);
                        httpClient.Timeout = Timeout;
                        UpdateHeaderToClientRequest(httpClient, requestMessage.Content);
                        Log.Info(string.Format("BaseAddress :: '{0}' url.", httpClient.BaseAddress));
                        Log.Info(string.Format("Timeout :: '{0}'.", httpClient.Timeout));
                        proxyResponse = httpClient.SendAsync(CloneHttpRequestMessage(requestMessage)).Result;
                    }
                }

            }
            else
            {
                var errMsg = "Network not Available Unable to request endpoint '" + endpoint + "'";
                Log.Error(errMsg);
                throw new InternetNotAvailableException(errMsg);
            }

            return proxyResponse;
        }

        /// <summary>
        /// Async twin of ProcessHttpRequest; failures surface unwrapped through await instead of
        /// inside an AggregateException.
        /// </summary>
        private async Task<HttpResponseMessage> ProcessHttpRequestAsync(HttpRequestMessage requestMessage,
                                                          HttpContent requestContent, string endpoint, bool useProxy)
        {
            HttpResponseMessage proxyResponse;
            if (NetWorkIdentifierUtils.Connected)
            {
                requestMessage.Content = CloneHttpContent(requestContent);
                if (useProxy)
                {
                    using (var httpClient = new HttpClient(new HttpClientHandler() { Proxy = WebRequest.DefaultWebProxy }, true))
                    {
                        httpClient.BaseAddress = new Uri(endpoint);
                        httpClient.Timeout = Timeout;
                        UpdateHeaderToClientRequest(httpClient, requestMessage.Content);
                        Log.Info(string.Format("BaseAddress :: '{0}' url.", httpClient.BaseAddress));
                        Log.Info(string.Format("Timeout :: '{0}'.", httpClient.Timeout));
                        proxyResponse = await httpClient.SendAsync(CloneHttpRequestMessage(requestMessage));
                    }
                }
                else
                {
                    using (var httpClient = new HttpClient(new HttpClientHandler() { UseProxy = false }, true))
                    {
                        httpClient.BaseAddress = new Uri(endpoint);
                        httpClient.Timeout = Timeout;
                        UpdateHeaderToClientRequest(httpClient, requestMessage.Content);
                        Log.Info(string.Format("BaseAddress :: '{0}' url.", httpClient.BaseAddress));
                        Log.Info(string.Format("Timeout :: '{0}'.", httpClient.Timeout));
                        proxyResponse = await httpClient.SendAsync(CloneHttpRequestMessage(requestMessage));
                    }
                }

            }
            else
            {
                var errMsg = "Network not Available Unable to request endpoint '" + endpoint + "'";
                Log.Error(errMsg);
                throw new InternetNotAvailableException(errMsg);
            }

            return proxyResponse;
        }
    }
}
