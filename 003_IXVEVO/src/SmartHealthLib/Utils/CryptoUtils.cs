using System;
using System.Security.Cryptography;
using System.Text;

namespace IXVEVO.SmartHealthLib.Utils
{
    /// <summary>
    /// Machine-bound encryption of local files (DPAPI, local machine scope) and hashing.
    /// </summary>
    internal static class CryptoUtils
    {
        public static string EncryptString(string plainText)
        {
            byte[] encrypted = ProtectedData.Protect(Encoding.UTF8.GetBytes(plainText), null, DataProtectionScope.LocalMachine);
            return Convert.ToBase64String(encrypted);
        }

        /// <summary>
        /// Throws for text that EncryptString did not produce (not Base64, or not protected data).
        /// </summary>
        public static string DecryptString(string encryptedText)
        {
            byte[] decrypted = ProtectedData.Unprotect(Convert.FromBase64String(encryptedText), null, DataProtectionScope.LocalMachine);
            return Encoding.UTF8.GetString(decrypted);
        }

        /// <summary>
        /// Base64 of the SHA-512 of the data.
        /// </summary>
        public static string HashWithSha512(byte[] data)
        {
            using (SHA512 sha = SHA512.Create())
            {
                return Convert.ToBase64String(sha.ComputeHash(data));
            }
        }
    }
}
