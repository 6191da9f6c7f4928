/*
 * Plain data holder for proxy details; the setters are internal, so only this assembly fills them
 * in.
 */
using System;

namespace IXVEVO.NetworkProxy
{
    internal class ProxyInformation
    {
        public PolicyEnum MethodType { get; internal set; }

        public System.Collections.Generic.List<string> ProxyEndpoints { get; internal set; }

        public String ProxyType { get; internal set; }
    }
}
