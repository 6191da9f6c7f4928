using System;
using System.Net;

namespace IXVEVO.NetworkProxy.Http.Net
{
    /// <summary>
    /// UWP based IWebProxy implemenation
    /// </summary>
    internal class UwpWebProxy : IWebProxy
    {
        /// <summary>
        /// Proxy endpoint Uri
        /// </summary>
        private readonly Uri _endpointUri;

        /// <summary>
        /// Bypass proxy
        /// </summary>
        private readonly bool _bypassProxyOnLocal;

        /// <summary>
        /// Custom network credential, could be null !!!
        /// </summary>
        public ICredentials Credentials { get; set; }

        /// <summary>
        /// CTR
        /// </summary>
        /// <param name="endpointUrl">Endpoint url i.e proxy.example:8888</param>
        /// <param name="bypassProxyOnLocal">bypass the proxy</param>
        public UwpWebProxy(string endpointUrl, bool bypassProxyOnLocal)
            : this(new Uri(endpointUrl), bypassProxyOnLocal)
        {
        }

        /// <summary>
        /// CTR
        /// </summary>
        /// <param name="endpointUri">Endpoint uri i.e proxy.example:8888</param>
        /// <param name="bypassProxyOnLocal">bypass the proxy</param>
        public UwpWebProxy(Uri endpointUri, bool bypassProxyOnLocal)
        {
            // No null check is made; the Uri constructor overload used by the string constructor
            // throws on null or malformed input before this point.
            _endpointUri = endpointUri;
            _bypassProxyOnLocal = bypassProxyOnLocal;
        }

        /// <summary>
        /// Returns the proxy endpoint attached to the proxy instance
        /// </summary>
        /// <param name="destination">Request's endpoint url</param>
        /// <returns>proxy endpoint</returns>
        public Uri GetProxy(Uri destination)
        {
            // Every destination gets the same proxy endpoint; the destination is ignored.
            return _endpointUri;
        }

        /// <summary>
        /// Validates whether given host should be bypassed or not
        /// </summary>
        /// <param name="host">Input parameter</param>
        /// <returns>True if host should be bypassed otherwise false</returns>
        public bool IsBypassed(Uri host)
        {
            // Local hosts are loopback ones and intranet names without a period, as for
            // WebProxy.BypassProxyOnLocal.
            return _bypassProxyOnLocal && (host.IsLoopback || (host.HostNameType == UriHostNameType.Dns && host.Host.IndexOf('.') < 0));
        }
    }
}
