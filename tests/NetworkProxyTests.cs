/*
 * Tests the proxy-aware HTTP client and its helpers using the registry's static-proxy values and a
 * loopback server. SetStaticProxies writes or removes the group-policy and agent StaticProxy
 * values, and every test that sets them removes both again in finally. The client gets a proxy
 * order and sends requests to a host that only the proxy can reach. The loopback server then
 * reports the methods, hosts and bodies it received. The offline case is set through
 * WININET_OFFLINE and cleared afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using IXVEVO.NetworkProxy;
using IXVEVO.NetworkProxy.Collection.Utils;
using IXVEVO.NetworkProxy.Helper;
using IXVEVO.NetworkProxy.Http;
using IXVEVO.NetworkProxy.Http.Headers;
using Microsoft.Win32;
using Xunit;

namespace IXVEVO.Tests
{
    public class NetworkProxyTests
    {
        private const string GpoKey = @"SOFTWARE\Policies\Velvito-Calmelix\IXVEVO Touchpoint Manager\GPO\ProxyPath";
        private const string AgentKey = @"SOFTWARE\MellaDor\IXVEVO Touchpoint Manager\Agent";

        [Fact]
        public void GetAndPutReachLoopbackThroughProxyOrder()
        {
            // A target that only the proxy can reach: its name does not resolve here.
            const string Target = "http://ixvevo-target.invalid/u/";
            using (var proxy = new LoopbackServer())
            {
                SetStaticProxies(proxy.Url, "");
                try
                {
                    // GPO comes first in the order, so the policy proxy carries both requests; the
                    // agent value is an empty string.
                    var client = new HttpProxyClient { ProxiesOrder = new[] { ProxiesType.GPOEnabled, ProxiesType.DaasEnabled } };
                    Assert.Equal(200, (int)client.GetAsync(Target).Result.StatusCode);
                    Assert.Equal(200, (int)client.PutAsync(Target, new StringContent("hello", Encoding.UTF8)).Result.StatusCode);
                    Assert.Equal(new[] { "GET", "PUT" }, proxy.Methods);
                    // The proxy sees the target's host name on both requests, which shows they
                    // went through it rather than directly.
                    Assert.Equal(new[] { "ixvevo-target.invalid", "ixvevo-target.invalid" }, proxy.Hosts);
                    Assert.Equal("hello", proxy.Bodies.Last());
                    // With no header list the client adds Content-Type, a header of the body.
                    Assert.Equal(200, (int)new HttpProxyClient((IEnumerable<RequestHeaderType>)null).Get(Target).StatusCode);
                }
                finally
                {
                    // Removing both keys even when an assertion fails keeps the proxies from
                    // leaking into other tests.
                    SetStaticProxies(null, null);
                }
            }
        }

        [Fact]
        public void AllProxiesTakePolicyThenAgentAndDropBlanks()
        {
            // A single space as the agent value counts as blank and is dropped, leaving only the
            // policy proxy. A real agent value is listed after the policy one.
            SetStaticProxies("http://127.0.0.1:1", " ");
            try
            {
                Assert.Equal(new[] { "http://127.0.0.1:1" }, new EnabledAllProxyHelper("http://127.0.0.1/").GetProxies());
                SetStaticProxies("http://127.0.0.1:1", "127.0.0.1:2");
                Assert.Equal(new[] { "http://127.0.0.1:1", "127.0.0.1:2" }, new EnabledAllProxyHelper("http://127.0.0.1/").GetProxies());
            }
            finally
            {
                SetStaticProxies(null, null);
            }
        }

        [Fact]
        public void EnumerableValueDefaultsPastTheEnd()
        {
            // Index 3 is past the end of a one-element sequence, so the default 7 is returned
            // instead of throwing.
            Assert.Equal(7, new object[] { 1 }.GetEnumerableValue(3, 7));
        }

        [Fact]
        public void OfflineRequestsThrowInternetNotAvailable()
        {
            // The Windows-API stand-in's "work offline" state.
            Environment.SetEnvironmentVariable("WININET_OFFLINE", "1");
            try
            {
                var e = Assert.ThrowsAny<Exception>(() => new HttpProxyClient().GetAsync("http://127.0.0.1:1/").Wait());
                // The exception can arrive wrapped in an AggregateException from Wait, so the
                // inner one is unwrapped before its type is checked.
                Assert.IsType<InternetNotAvailableException>(e is AggregateException a ? a.InnerException : e);
            }
            finally
            {
                Environment.SetEnvironmentVariable("WININET_OFFLINE", null);
            }
        }

        // Group policy and device agent static proxies; null removes the key.
        private static void SetStaticProxies(string policy, string agent)
        {
            // Null deletes the key tree, with no error if it is absent. Any other value, including
            // empty or blank, is written as StaticProxy.
            foreach (var (key, value) in new[] { (GpoKey, policy), (AgentKey, agent) })
            {
                if (value == null)
                {
                    Registry.LocalMachine.DeleteSubKeyTree(key, false);
                    continue;
                }
                using (var k = Registry.LocalMachine.CreateSubKey(key))
                {
                    k.SetValue("StaticProxy", value);
                }
            }
        }
    }
}
