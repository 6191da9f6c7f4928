using System.Collections.Generic;
using System.Net;

namespace IXVEVO.NetworkProxy.Http.Headers
{
    /// <summary>
    /// Represents the allocated publicly available http request header
    /// </summary>
    internal sealed class RequestHeaderType
    {
        /// <summary>
        /// Header name
        /// </summary>
        public HttpRequestHeader Name { get; set; }

        /// <summary>
        /// Header's value(s)
        /// </summary>
        public IEnumerable<string> Values { get; set; }

        /// <summary>
        /// Parameterless form leaves Values null, so readers must handle a missing value list.
        /// </summary>
        public RequestHeaderType()
        {
        }

        /// <summary>
        /// CTR
        /// </summary>
        /// <param name="name">Http header name</param>
        /// <param name="values">Http header value(s)</param>
        public RequestHeaderType(HttpRequestHeader name, IEnumerable<string> values)
        {
            // The values sequence is kept as given, so a lazy sequence is enumerated whenever it
            // is read.
            Name = name;
            Values = values;
        }
    }
}
