/*
 * Gives callers one method per HTTP verb, each in a blocking and an awaitable form, on top of a
 * base network client that receives the request headers when it is constructed. Every verb method
 * writes the target URL to the info log. It then passes the URL, the matching HttpMethod and the
 * optional body to the base class's ExecuteHttpRequest or ExecuteHttpRequestAsync, which do the
 * sending. The headers given to a constructor can be read back through GetAllRequestHeaders.
 */
using IXVEVO.ElasticDl.Helpers;
using IXVEVO.NetworkProxy.Http.Headers;
using IXVEVO.NetworkProxy.Http.Net;
using log4net;
using Microsoft.Win32;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using IXVEVO.NetworkProxy.Utils;

namespace IXVEVO.NetworkProxy.Http
{
    internal sealed class HttpProxyClient : AbsNetworkClientProxy
    {
        /// <summary>
        /// Static, so one logger is shared by every instance of the client.
        /// </summary>
        private static readonly ILog Log = LogHelper.GetLogger(typeof(HttpProxyClient)); //The logger handle

        /// <summary>
        /// Passes the base an empty list of typed headers rather than null when the caller supplies
        /// none.
        /// </summary>
        public HttpProxyClient()
            : this(new List<RequestHeaderType>())
        {
        }

        /// <summary>
        /// Typed overload: header names are HttpRequestHeader enum values, and the list is only
        /// forwarded to the base.
        /// </summary>
        public HttpProxyClient(IEnumerable<RequestHeaderType> requestedHeaders)
            : base(requestedHeaders)
        {
        }

        /// <summary>
        /// Raw overload for header names given as plain strings; it too only forwards the list to
        /// the base.
        /// </summary>
        public HttpProxyClient(IEnumerable<RawRequestHeaderType> requestedHeaders)
            : base(requestedHeaders)
        {
        }

        /// <summary>
        /// Blocks until the base returns, then hands the HttpResponseMessage, which is IDisposable,
        /// to the caller unchanged.
        /// </summary>
        public HttpResponseMessage Put(string endpointUrl, HttpContent requestContent)
        {
            // The whole URL string, query part included, is concatenated into the log entry before
            // the request is made, so the entry exists even if the request throws.
            Log.Info("Put endpointUrl requested :: " + endpointUrl);
            return ExecuteHttpRequest(endpointUrl, HttpMethod.Put, requestContent);
        }

        /// <summary>
        /// Awaits the base's async call, so exceptions from the request surface to the caller at
        /// the await.
        /// </summary>
        public async Task<HttpResponseMessage> PutAsync(string endpointUrl, HttpContent requestContent)
        {
            Log.Info("Put endpointUrl requested :: " + endpointUrl);
            return await ExecuteHttpRequestAsync(endpointUrl, HttpMethod.Put, requestContent);
        }

        public HttpResponseMessage Post(string endpointUrl, HttpContent requestContent)
        {
            Log.Info("Post endpointUrl requested :: " + endpointUrl);
            return ExecuteHttpRequest(endpointUrl, HttpMethod.Post, requestContent);
        }

        public async Task<HttpResponseMessage> PostAsync(string endpointUrl, HttpContent requestContent)
        {
            Log.Info("Post endpointUrl requested :: " + endpointUrl);
            return await ExecuteHttpRequestAsync(endpointUrl, HttpMethod.Post, requestContent);
        }

        /// <summary>
        /// From here on the verbs default the body to null, while Put and Post take it as a
        /// required argument, though that argument may still be null.
        /// </summary>
        public HttpResponseMessage Get(string endpointUrl, HttpContent requestContent = null)
        {
            Log.Info("Get endpointUrl requested :: " + endpointUrl);
            return ExecuteHttpRequest(endpointUrl, HttpMethod.Get, requestContent);
        }

        public async Task<HttpResponseMessage> GetAsync(string endpointUrl, HttpContent requestContent = null)
        {
            Log.Info("Get endpointUrl requested :: " + endpointUrl);
            return await ExecuteHttpRequestAsync(endpointUrl, HttpMethod.Get, requestContent);
        }

        public HttpResponseMessage Delete(string endpointUrl, HttpContent requestContent = null)
        {
            Log.Info("Delete endpointUrl requested :: " + endpointUrl);
            return ExecuteHttpRequest(endpointUrl, HttpMethod.Delete, requestContent);
        }

        public async Task<HttpResponseMessage> DeleteAsync(string endpointUrl, HttpContent requestContent = null)
        {
            Log.Info("Delete endpointUrl requested :: " + endpointUrl);
            return await ExecuteHttpRequestAsync(endpointUrl, HttpMethod.Delete, requestContent);
        }

        public HttpResponseMessage Head(string endpointUrl, HttpContent requestContent = null)
        {
            Log.Info("Head endpointUrl requested :: " + endpointUrl);
            return ExecuteHttpRequest(endpointUrl, HttpMethod.Head, requestContent);
        }

        public async Task<HttpResponseMessage> HeadAsync(string endpointUrl, HttpContent requestContent = null)
        {
            Log.Info("Head endpointUrl requested :: " + endpointUrl);
            return await ExecuteHttpRequestAsync(endpointUrl, HttpMethod.Head, requestContent);
        }

        public HttpResponseMessage Options(string endpointUrl, HttpContent requestContent = null)
        {
            Log.Info("Options endpointUrl requested :: " + endpointUrl);
            return ExecuteHttpRequest(endpointUrl, HttpMethod.Options, requestContent);
        }

        public async Task<HttpResponseMessage> OptionsAsync(string endpointUrl, HttpContent requestContent = null)
        {
            Log.Info("Options endpointUrl requested :: " + endpointUrl);
            return await ExecuteHttpRequestAsync(endpointUrl, HttpMethod.Options, requestContent);
        }

        public HttpResponseMessage Trace(string endpointUrl, HttpContent requestContent = null)
        {
            Log.Info("Trace endpointUrl requested :: " + endpointUrl);
            return ExecuteHttpRequest(endpointUrl, HttpMethod.Trace, requestContent);
        }

        public async Task<HttpResponseMessage> TraceAsync(string endpointUrl, HttpContent requestContent = null)
        {
            Log.Info("Trace endpointUrl requested :: " + endpointUrl);
            return await ExecuteHttpRequestAsync(endpointUrl, HttpMethod.Trace, requestContent);
        }

        public Dictionary<string, IEnumerable<string>> GetAllRequestHeaders()
        {
            var result = base.RequestHeaders;
            // A null result is still returned to the caller; the only effect of the check is this
            // log line.
            if (result == null)
            {
                Log.Info("No headers attached to the request payload");
            }
            return result;
        }
    }
}
