using IXVEVO.NetworkProxy.Http;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace IXVEVO.SmartHealthLib.Proxy
{
    /// <summary>
    /// JSON requests to the cloud services through the proxy-aware client.
    /// </summary>
    internal static class HttpProxy
    {
        public static async Task<HttpResponseMessage> PostRequest(string url, string json)
        {
            var client = new HttpProxyClient();
            return await client.PostAsync(url, new StringContent(json, Encoding.UTF8, "application/json"));
        }
    }
}
