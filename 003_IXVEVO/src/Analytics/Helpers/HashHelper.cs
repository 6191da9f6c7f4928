/*
 * Fingerprints an object by turning it into a JSON object, dropping the named top-level
 * properties, and hashing the resulting text with SHA-256. The result is a 64-character upper-case
 * hex string.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace IXVEVO.Analytics.Helpers
{
    internal sealed class HashHelper
    {
        public HashHelper()
        {
        }

        public string ConvertToHash<T>(T instance, params string[] ignoreField)
        {
            var jObj = JObject.FromObject(instance);

            if (jObj != null)
            {
                foreach (var item in ignoreField ?? Enumerable.Empty<string>())
                {
                    // Removing a name that is absent does nothing, so unknown field names are
                    // harmless. Only top-level properties are matched.
                    jObj.Remove(item);
                }

                using (var sha = SHA256.Create())
                {
                    var contentBytes = Encoding.UTF8.GetBytes(jObj.ToString());

                    var hashBytes = sha.ComputeHash(contentBytes);

                    var hashValue = BitConverter.ToString(hashBytes).Replace("-", string.Empty);

                    return hashValue;
                }
            }

            return string.Empty;
        }
    }
}
