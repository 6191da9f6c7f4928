using System;
using System.Xml;

namespace IXVEVO.Analytics.Security
{
    /// <summary>
    /// Parses the embedded RSA public key once, when the type is first used, and exposes its parts
    /// as Base64 text.
    /// </summary>
    internal static class SignKeys
    {
        #region Constants
        private const String _publicKey = 
            "<RSAKeyValue><Modulus>tYFP0GoAjXvNYK3Cx8HZcxP23FMNkdx6WK5HczXoFq1w25/6GjVeIQW9zshJftyCgA5HFO4j8zPhQX9ufFoE7dtrzA9n01P6oQdEfeyzYiaKGqq1dkNFm8cmb1y2BgG/nQ5NU+XQ/YkGQhbGfF7TvbfptJ6AAAFPrCwC4HZjfPU=</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

        internal static string Modulus { get; private set; }
        internal static string Exponent { get; private set; }
        #endregion
        
        private static readonly XmlDocument _xmlDoc;
        
        // Static constructor, read public key at startup and populate members
        static SignKeys()
        {
            _xmlDoc = new XmlDocument();
            // Any parse error here happens inside the type initializer, so every later access to
            // this class throws TypeInitializationException.
            _xmlDoc.LoadXml(_publicKey);
            
            // A missing element becomes an empty string rather than null.
            Exponent = GetXmlNodeFirstOrDefault("Exponent")?.InnerText ?? string.Empty;
            Modulus = GetXmlNodeFirstOrDefault("Modulus")?.InnerText ?? string.Empty;
        }

        private static XmlNodeList GetXmlNodeList(string tagName)
        {
            return _xmlDoc.GetElementsByTagName(tagName);
        }
        
        /// <summary>
        /// Return first Xml Node found, else returns NULL.
        /// </summary>
        /// <param name="tagName">XML Data Tag (e.g.: Exponent or Modulus)</param>
        /// <returns>The first Xml Node found.</returns>
        private static XmlNode GetXmlNodeFirstOrDefault(string tagName)
        {
            var nodeList = GetXmlNodeList(tagName);
            
            // Only the first match is used; any duplicate tags are ignored.
            if (nodeList != null && nodeList.Count > 0)
            {
                return nodeList[0];
            }
            return null;
        }
    }
}
