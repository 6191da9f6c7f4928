/*
 * Describes a direct connection with no proxy: the only endpoint it reports is the URL given to
 * the constructor, returned as a one-item list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using IXVEVO.NetworkProxy.Helper;

namespace IXVEVO.NetworkProxy.Http
{
    sealed class DefaultWebClientHelper : AbsProxiesEnableHelper
    {
        public readonly string EndPointUrl = string.Empty;


        public DefaultWebClientHelper(String endPointUrl) : base(endPointUrl)
        {
            // A null URL is stored as an empty string, so GetProxies then returns a list holding
            // one empty string rather than null.
            EndPointUrl = endPointUrl ?? String.Empty;
        }


        public override List<string> GetProxies()
        {
            var endPointPaths = new string[] { EndPointUrl };

            return endPointPaths.ToList();
        }

        protected override List<string> GetStaticProxies()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// This is fixed at false and takes no account of the endpoint.
        /// </summary>
        public bool UseDefaultWebProxy { get => false; }


        internal override string AutoConfigEndpoint => throw new NotImplementedException();

        public override ProxiesType ProxiesType => ProxiesType.DirectNoProxy;
    }
}
