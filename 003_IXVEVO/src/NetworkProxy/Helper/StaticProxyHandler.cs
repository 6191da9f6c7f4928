/*
 * Supplies two proxy-setting sources to the AbsProxiesEnableHelper base. One reads machine-wide
 * group-policy values from the 64-bit view of HKLM, and the other reads the signed-in user's
 * Internet Settings under HKEY_USERS, keyed by that user's SID. Each exposes an auto-config
 * endpoint and a one-entry static proxy list, and its constructor tags the base's static and
 * dynamic proxy information with its own type label.
 */
namespace IXVEVO.NetworkProxy.Helper
{
    using Microsoft.Win32;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Utils;

    internal sealed class GpoEnabledProxyHelper : AbsProxiesEnableHelper
    {
        internal override string AutoConfigEndpoint
        {
            get
            {
                // A missing value gives null, the default passed here. Registry64 makes the policy
                // key resolve to the 64-bit view even when the process is 32-bit.
                return RegistryUtils.ReadValue<string>(RegistryHive.LocalMachine, RegistryView.Registry64, "SOFTWARE\\Policies\\Velvito-Calmelix\\IXVEVO Touchpoint Manager\\GPO\\ProxyPath", "AutoConfigProxy", null);
            }
        }

        public override ProxiesType ProxiesType
        {
            get
            {
                return ProxiesType.GPOEnabled;
            }
        }

        public GpoEnabledProxyHelper(string endpoint) : base(endpoint)
        {
            StaticProxyInformation.ProxyType = "GPO";
            DynamicProxyInformation.ProxyType = "GPO";
        }

        protected override List<string> GetStaticProxies()
        {
            string proxyEndpoint = string.Empty;
            try
            {
                // Any read failure is swallowed and leaves the empty string.
                proxyEndpoint = RegistryUtils.ReadValue<string>(RegistryHive.LocalMachine, RegistryView.Registry64, "SOFTWARE\\Policies\\Velvito-Calmelix\\IXVEVO Touchpoint Manager\\GPO\\ProxyPath", "StaticProxy", string.Empty);
            }
            catch (Exception e)
            {
            }

            // The list always has exactly one entry, so a failed read yields one blank proxy
            // rather than an empty list.
            return new string[] { proxyEndpoint }.ToList();
        }
    }

    internal sealed class UserIEEnabledProxyHelper : AbsProxiesEnableHelper
    {
        /// <summary>
        /// Resolved once per process in the static constructor and shared by every instance; each
        /// HKEY_USERS path below starts with it.
        /// </summary>
        private static readonly string _currentUserSid;

        static UserIEEnabledProxyHelper()
        {
            _currentUserSid = string.Empty;
            _currentUserSid = CurrentUserUtils.UserSid();
        }

        internal override string AutoConfigEndpoint
        {
            get
            {
                return RegistryUtils.ReadValue<string>(RegistryHive.Users, _currentUserSid + "\\Software\\Microsoft\\Windows\\CurrentVersion\\Internet Settings", "AutoConfigURL", null);
            }
        }

        public override ProxiesType ProxiesType
        {
            get { return ProxiesType.UserIEEnabled; }
        }

        public UserIEEnabledProxyHelper(string endpoint) : base(endpoint)
        {
            StaticProxyInformation.ProxyType = "IE";
            DynamicProxyInformation.ProxyType = "IE";
        }

        protected override List<string> GetStaticProxies()
        {
            string proxyEndpoint = string.Empty;
            try
            {
                // ProxyServer is read only while ProxyEnable is set, so a configured but disabled
                // proxy still gives an empty entry.
                if (StaticProxyEnabled())
                {
                    proxyEndpoint = RegistryUtils.ReadValue<string>(RegistryHive.Users, _currentUserSid + "\\Software\\Microsoft\\Windows\\CurrentVersion\\Internet Settings", "ProxyServer", string.Empty);
                }
            }
            catch (Exception e)
            {
            }
            return new string[] { proxyEndpoint }.ToList();
        }

        #region Extension

        public static bool StaticProxyEnabled()
        {
            // Without a SID no per-user hive path can be formed, so the proxy counts as disabled.
            // Any nonzero ProxyEnable means enabled: 1 gives true, while 0 or the default 0 gives
            // false.
            if (!string.IsNullOrEmpty(_currentUserSid))
            {
                int proxyEnabled = RegistryUtils.ReadValue<int>(RegistryHive.Users, _currentUserSid + "\\Software\\Microsoft\\Windows\\CurrentVersion\\Internet Settings", "ProxyEnable", 0);
                return Convert.ToBoolean(proxyEnabled);
            }
            else
            {
                return false;
            }
        }

        #endregion
    }
}
