using IXVEVO.NetworkProxy.Helper;
using IXVEVO.SmartHealthLib.Enums;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Net;

namespace IXVEVO.SmartHealthLib.Http
{
    /// <summary>
    /// The proxies a download may go through, from group policy and from the signed-in user's
    /// Internet settings (the network proxy client's helpers read them), and whether the user's or
    /// the machine's credentials may be offered to a proxy that asks for them.
    /// </summary>
    internal static class Proxy
    {
        private static readonly log4net.ILog LOG = log4net.LogManager.GetLogger(typeof(Proxy));

        /// <summary>
        /// One entry per source that has a fixed proxy address, group policy first.
        /// </summary>
        public static List<ProxyList> GetAllProxyURLList(string address)
        {
            List<ProxyList> proxies = new List<ProxyList>();
            foreach (Func<AbsProxiesEnableHelper> helper in new Func<AbsProxiesEnableHelper>[] { () => new GpoEnabledProxyHelper(address), () => new UserIEEnabledProxyHelper(address) })
            {
                try
                {
                    AbsProxiesEnableHelper source = helper();
                    List<string> addresses = source.GetProxies();
                    if (addresses.Count > 0)
                    {
                        proxies.Add(new ProxyList(PolicyEnum.Static, source.StaticProxyInformation.ProxyType, addresses));
                    }
                }
                catch (Exception e)
                {
                    LOG.Debug("Unable to read proxy settings: " + e.Message);
                }
            }
            return proxies;
        }

        /// <summary>
        /// Policy EnableUserAuthProxy; on unless set to 0.
        /// </summary>
        public static bool IsEnableUserAuthProxy()
        {
            return ReadPolicy("EnableUserAuthProxy");
        }

        /// <summary>
        /// Policy EnableComputerAuthProxy; on unless set to 0.
        /// </summary>
        public static bool IsEnableComputerAuthProxy()
        {
            return ReadPolicy("EnableComputerAuthProxy");
        }

        /// <summary>
        /// True for a 407 whose proxy offers NTLM or Negotiate, the schemes Windows credentials
        /// answer.
        /// </summary>
        public static bool CheckValidNTLMAuthProxyProtocol(HttpWebResponse response)
        {
            if (response == null || response.StatusCode != HttpStatusCode.ProxyAuthenticationRequired)
            {
                return false;
            }
            string schemes = response.Headers[HttpResponseHeader.ProxyAuthenticate] ?? string.Empty;
            return schemes.IndexOf("NTLM", StringComparison.OrdinalIgnoreCase) >= 0
                || schemes.IndexOf("Negotiate", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static bool ReadPolicy(string name)
        {
            try
            {
                return Convert.ToInt32(Registry.GetValue(Constants.SHPoliciesRegistryPath, name, 1) ?? 1) != 0;
            }
            catch (Exception)
            {
                return true;
            }
        }
    }
}
