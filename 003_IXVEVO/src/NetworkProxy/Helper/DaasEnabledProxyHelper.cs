using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;
using IXVEVO.NetworkProxy.Utils;

namespace IXVEVO.NetworkProxy.Helper
{
    /// <summary>
    /// Represents the Daas enabled proxies
    /// </summary>
    internal sealed class DaasEnabledProxyHelper : AbsProxiesEnableHelper
    {
        /// <summary>
        /// Daas proxy endpoints to retrieve and validate
        /// </summary>
        internal override string AutoConfigEndpoint => RegistryUtils.ReadValue<string>(RegistryHive.LocalMachine, "SOFTWARE\\MellaDor\\IXVEVO Touchpoint Manager\\Agent", "AutoConfigProxyUrl", null);

        /// <summary>
        /// Proxies configuration type
        /// </summary>
        public override ProxiesType ProxiesType => ProxiesType.DaasEnabled;

        /// <summary>
        /// CTR
        /// </summary>
        /// <param name="endpoint">Customized endpoint</param>
        public DaasEnabledProxyHelper(string endpoint) : base(endpoint)
        {
            //Assign the static proxy type from IE maintained under the registry keys
            StaticProxyInformation.ProxyType = "IE";
            // Both static and dynamic entries are tagged "IE" because the agent key stores proxies
            // in the browser's format.
            DynamicProxyInformation.ProxyType = "IE";
        }

        /// <summary>
        /// Read static proxies maintained at the Daas agent configuration key (HKLM)
        /// </summary>
        /// <returns></returns>
        protected override List<string> GetStaticProxies()
        {
            // A read failure is swallowed and leaves this empty, so a missing or unreadable key
            // yields one empty string rather than an error.
            var result = String.Empty;
            try
            {
                result = RegistryUtils.ReadValue<string>(RegistryHive.LocalMachine, "SOFTWARE\\MellaDor\\IXVEVO Touchpoint Manager\\Agent", "StaticProxy", string.Empty);
            }
            catch (Exception)
            {
            }

            // The list always has exactly one item, possibly empty; the base filtering is expected
            // to drop blank entries.
            return (new[] { result }).ToList();
        }
    }
}
