/*
 * Converts strings to and from Base64 over their UTF-8 bytes.
 */
using System;
using System.Text;

namespace IXVEVO.Analytics.Security
{
    internal sealed class Crypter
    {
        public static string Base64Decode(string input)
        {
            // Null or empty input returns an empty string; other input that is not valid Base64
            // makes Convert.FromBase64String throw FormatException.
            if (!string.IsNullOrEmpty(input))
            {
                var plainTextBytes = Convert.FromBase64String(input);
                return Encoding.UTF8.GetString(plainTextBytes);
            }
            return string.Empty;
        }

        public static string Base64Encode(string plainText)
        {
            if (!string.IsNullOrEmpty(plainText))
            {
                var plainTextBytes = Encoding.UTF8.GetBytes(plainText);
                return Convert.ToBase64String(plainTextBytes);
            }
            return string.Empty;
        }
    }
}
