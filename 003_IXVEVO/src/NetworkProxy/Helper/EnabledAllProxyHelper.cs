using System;
using System.Collections.Generic;
using System.Linq;

namespace IXVEVO.NetworkProxy.Helper
{
    /// <summary>
    /// Represents a configuration which uses either Daas, GPO and Browser configurations
    /// </summary>
    internal sealed class EnabledAllProxyHelper : AbsProxiesEnableHelper
    {
        /// <summary>
        /// Order here is the order proxies appear in the merged result.
        /// </summary>
        private IList<AbsProxiesEnableHelper> _proxiesHelper;

        /// <summary>
        /// Auto config url endpoint
        /// </summary>
        internal override string AutoConfigEndpoint => string.Empty;

        /// <summary>
        /// Proxy configuration type
        /// </summary>
        public override ProxiesType ProxiesType => ProxiesType.All;

        /// <summary>
        /// CTR
        /// </summary>
        /// <param name="endpoint">Customized endpoint</param>
        public EnabledAllProxyHelper(string endpoint) : base(endpoint)
        {
            // Group policy proxies come first, then the agent's, then the user's browser, so
            // earlier sources take precedence for callers that use the first entry.
            _proxiesHelper = new List<AbsProxiesEnableHelper>();
            _proxiesHelper.Add(new GpoEnabledProxyHelper(endpoint));
            _proxiesHelper.Add(new DaasEnabledProxyHelper(endpoint));
            _proxiesHelper.Add(new UserIEEnabledProxyHelper(endpoint));
        }

        /// <summary>
        /// Overriden method
        /// </summary>
        /// <returns></returns>
        public override List<string> GetProxies()
        {
            // Each helper's GetProxies is called on its own instance, so its static and dynamic
            // information stays separate from this one.
            var result = new List<string>();

            //Enumerates each attached proxy type
            foreach (var proxiesHelper in _proxiesHelper)
            {
                result.AddRange(EnumerateProxiesByType(proxiesHelper));
            }

            // This aggregate has no single source, so its own proxy information is cleared after
            // merging; code reading it afterwards will get null.
            StaticProxyInformation = null;
            DynamicProxyInformation = null;

            // The result is never null here, so the fallback never runs. Duplicates across sources
            // are kept.
            return result ?? (new string[] { }).ToList();
        }

        protected override List<string> GetStaticProxies()
        {
            // Static proxies are only read through the child helpers; GetProxies is overridden so
            // this is never reached from it.
            throw new NotSupportedException();
        }

        private List<string> EnumerateProxiesByType(AbsProxiesEnableHelper proxiesHelper)
        {
            // Filtering runs per source, so items removed from one source do not affect another
            // source's list.
            return RemovePredicateItems(proxiesHelper.GetProxies());
        }
    }
}
