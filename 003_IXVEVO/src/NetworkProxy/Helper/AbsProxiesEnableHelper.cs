using System.Collections.Generic;
using System.Linq;

namespace IXVEVO.NetworkProxy.Helper
{
    /// <summary>
    /// One source of proxy addresses for requests to an endpoint: its fixed addresses and its
    /// auto-config endpoint.
    /// </summary>
    internal abstract class AbsProxiesEnableHelper
    {
        protected readonly string Endpoint;

        internal abstract string AutoConfigEndpoint { get; }

        public abstract ProxiesType ProxiesType { get; }

        public ProxyInformation StaticProxyInformation { get; protected set; }

        public ProxyInformation DynamicProxyInformation { get; protected set; }

        protected AbsProxiesEnableHelper(string endpoint)
        {
            Endpoint = endpoint;
            StaticProxyInformation = new ProxyInformation { MethodType = PolicyEnum.Static, ProxyEndpoints = new List<string>() };
            DynamicProxyInformation = new ProxyInformation { MethodType = PolicyEnum.Dynamic, ProxyEndpoints = new List<string>() };
        }

        protected abstract List<string> GetStaticProxies();

        /// <summary>
        /// The source's fixed proxy addresses, blanks dropped. The auto-config endpoint is kept in
        /// DynamicProxyInformation; it is a script's address, not a proxy.
        /// </summary>
        public virtual List<string> GetProxies()
        {
            StaticProxyInformation.ProxyEndpoints = RemovePredicateItems(GetStaticProxies());
            DynamicProxyInformation.ProxyEndpoints = RemovePredicateItems(new List<string> { AutoConfigEndpoint });
            return StaticProxyInformation.ProxyEndpoints;
        }

        /// <summary>
        /// Drops null, empty and blank entries; a null list gives an empty one.
        /// </summary>
        protected List<string> RemovePredicateItems(List<string> items)
        {
            return (items ?? new List<string>()).Where(item => !string.IsNullOrWhiteSpace(item)).ToList();
        }
    }
}
