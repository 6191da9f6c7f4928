using System.Collections.Generic;

namespace IXVEVO.NetworkProxy.Http.Headers
{
    /// <summary>
    /// Represents custom raw http requests
    /// </summary>
    internal sealed class RawRequestHeaderType
    {
        /// <summary>
        /// Header name
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Header's value(s)
        /// </summary>
        public IEnumerable<string> Values { get; set; }

        /// <summary>
        /// Parameterless form leaves Name and Values null until set.
        /// </summary>
        public RawRequestHeaderType()
        {
        }

        /// <summary>
        /// CTR
        /// </summary>
        /// <param name="name">Header name</param>
        /// <param name="values">Header's value(s)</param>
        public RawRequestHeaderType(string name, IEnumerable<string> values)
        {
            // The name is free text, unlike RequestHeaderType, so it is not limited to the
            // HttpRequestHeader set.
            Name = name;
            Values = values;
        }
    }
}
