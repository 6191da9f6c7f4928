using System;
using System.Security.Cryptography;
using System.Text;
using IXVEVO.Analytics.Helpers;

namespace IXVEVO.Analytics.Security.Cryptography.Win32
{
    using static System.Convert;

    /// <summary>
    /// Uses DPAPI with machine scope, so any account on the same machine can decrypt the data, but
    /// another machine cannot.
    /// </summary>
    internal sealed class Win32DataProtection : AbsDataProtection
    {
        private const DataProtectionScope _scope = DataProtectionScope.LocalMachine;
        private readonly byte[] _entropy;

        public Win32DataProtection(string appName) : base(appName)
        {
            // Entropy comes from the static key material set in the base constructor, so it must
            // run after that constructor. Changing the hash split changes the entropy and makes
            // existing files unreadable.
            _entropy = GetEntropy();
        }

        internal override string EncryptDataConversion(string input)
        {
            var encryptedData = ProtectedData.Protect(Encoding.Unicode.GetBytes(input), _entropy, DataProtectionScope.LocalMachine);
            return ToBase64String(encryptedData);
        }
        
        internal override string DecryptDataConversion(string input)
        {
            try
            {
                var encryptedData = ProtectedData.Unprotect(FromBase64String(input), _entropy, DataProtectionScope.LocalMachine);
                return Encoding.Unicode.GetString(encryptedData);
            }
            catch (CryptographicException)
            {
                // Rethrows with the original stack; callers such as CryptographyDataProtection
                // handle it.
                throw;
            }
        }

        /// <summary>
        /// Gets the Entropy for the Win32 Data Protection Algorithms. 
        /// This can be anything and it is the same which is used for decrypting data.
        /// Entropy: Plain text that can be discovered with code disassembler, but can be anything and is the same for all.
        /// </summary>
        /// <returns>The Win32 entropy.</returns>
        private byte[] GetEntropy()
        {
            var entropy = SymmetricKeyContent + VectorContent;
            return Encoding.Unicode.GetBytes(entropy);
        }
    }
}
