/*
 * Builds the per-app consent record path under the common application data folder and computes a
 * hash of a consent record.
 */
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace IXVEVO.Analytics.Helpers
{
    internal static class ConsentRecordHelper
    {
        internal static bool HasUpdated = false;

        public static string GetPath(string appName)
        {
            string path = string.Empty;
            path = Path.Combine(new[] { Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "hp", appName, "alchemy", "privacy", "consent_record.json" });
            return path;
        }

        public static string GetHash(JObject consentNoHash)
        {
            // The hash is SHA-1 over the UTF-8 bytes of the JObject's indented ToString text,
            // returned as 40 upper-case hex characters. Any change in formatting or property order
            // therefore changes it.
            SHA1 provider = SHA1.Create();
            var consentBytes = Encoding.UTF8.GetBytes(consentNoHash.ToString());
            var bytes = provider.ComputeHash(consentBytes);
            var hash = BitConverter.ToString(bytes).Replace("-", string.Empty);
            return hash;
        }
    }
}
