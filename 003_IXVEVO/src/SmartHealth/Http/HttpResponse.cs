/*
 * Copies an HttpResponseMessage's status code and body text into a simple object.
 */
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;

namespace IXVEVO.SmartHealth.Http
{
    /// <summary>
    /// HttpResponse
    /// </summary>
    class HttpResponse
    {
        /// <summary>
        /// StatuCode
        /// </summary>
        public HttpStatusCode StatusCode { get; set; }

        /// <summary>
        /// Payload
        /// </summary>
        public string Payload { get; set; }

        /// <summary>
        /// CreateHttpResult
        /// </summary>
        public static HttpResponse CreateHttpResponse(HttpResponseMessage responseMessage)
        {
            // Blocks until the body has been read. ConfigureAwait(false) lets the read finish
            // without returning to the caller's synchronization context, which avoids a deadlock
            // when a UI thread waits here.
            return new HttpResponse
            {
                Payload = responseMessage.Content.ReadAsStringAsync().ConfigureAwait(continueOnCapturedContext: false).GetAwaiter().GetResult(),
                StatusCode = responseMessage.StatusCode
            };
        }
    }
}
