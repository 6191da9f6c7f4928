/*
 * Holds one source of proxy settings: a PolicyEnum method, a trimmed type tag and a list of proxy
 * addresses, all marked for data-contract serialization. Both constructors turn null input into an
 * empty tag and an empty list.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using IXVEVO.SmartHealthLib.Enums;
namespace IXVEVO.SmartHealthLib.Http
{
    [DataContract]

    internal class ProxyList
    {
        [DataMember]
        public PolicyEnum ProxyMethod { get; set; }
        [DataMember]
        public List<string> ListOfProxy { get; private set; }
        [DataMember]
        public string ProxyType { get; private set; }

        public ProxyList(PolicyEnum proxyMethod, string proxyType, List<string> proxies)
        {
            ProxyMethod = proxyMethod;
            ProxyType = String.IsNullOrEmpty(proxyType) ? "" : proxyType.Trim();
            ListOfProxy = proxies != null ? proxies : new List<string>();
        }

        public ProxyList(PolicyEnum proxyMethod, string proxyType, string proxyUrl)
        {
            ProxyMethod = proxyMethod;
            ProxyType = String.IsNullOrEmpty(proxyType) ? "" : proxyType.Trim();
            // ListOfProxy is always null at this point because nothing has assigned it yet, so a
            // new list is always created; an empty proxyUrl leaves that list empty.
            if (ListOfProxy == null)
            {
                ListOfProxy = new List<string>();
            }
            if (!String.IsNullOrEmpty(proxyUrl))
            {
                ListOfProxy.Add(proxyUrl);
            }
        }

        public MethodEnum GetDeviceProxyMethodValue()
        {
            // The match is exact and case-sensitive. A tag given as " GPO " is trimmed by the
            // constructor and matches, while "gpo" falls through to None, as does any tag with an
            // empty list.
            if ((ProxyType == "GPO") && ListOfProxy.Count > 0)
            {
                return MethodEnum.GPO;
            }
            else if ((ProxyType == "IE") && ListOfProxy.Count > 0)
            {
                return MethodEnum.IE;
            }
            else
            {
                return MethodEnum.None;
            }
        }
    }
}
