/*
 * Splits text whose last line is a base64 RSA signature from the content above it, and verifies
 * that signature against the public key from SignKeys. GetContent runs the check first, so callers
 * only ever receive content that passed. A bad signature surfaces as a SecurityException rather
 * than a false return value.
 */
using IXVEVO.Analytics.Exceptions;
using IXVEVO.Analytics.Security;
using System;
using System.Security.Cryptography;
using System.Text;

namespace IXVEVO.Analytics.Helpers
{
    internal class SignatureHelper
    {
        private readonly string _signature = string.Empty;
        private readonly string _content = string.Empty;

        internal SignatureHelper(string contentWithSignature)
        {
            if (!string.IsNullOrEmpty(contentWithSignature))
            {
                var endOfLine = contentWithSignature.LastIndexOf(Environment.NewLine, StringComparison.Ordinal);

                // The signature starts two characters past the last newline. For example,
                // "abc\r\nSIG==" gives endOfLine 3, signature "SIG==" and content "abc".
                _signature = contentWithSignature.Substring(endOfLine + 2);
                _content = contentWithSignature.Remove(endOfLine);
            }
            else
            {
                throw new ArgumentNullException("value cannot be Null/Empty");
            }
        }

        public bool IsValidContent()
        {
            using (var rsa = new RSACryptoServiceProvider())
            {
                var rsaParam = new RSAParameters()
                {
                    Modulus = Convert.FromBase64String(SignKeys.Modulus),
                    Exponent = Convert.FromBase64String(SignKeys.Exponent),
                };

                rsa.ImportParameters(rsaParam);

                rsa.ExportParameters(false);

                // Content is hashed as UTF-16 bytes, so verification succeeds only if the
                // signature was made over those same bytes with SHA-512.
                var contentData = Encoding.Unicode.GetBytes(_content);
                var signatureData = Convert.FromBase64String(_signature);
                var hash = HashAlgorithmName.SHA512.Name;

                if (rsa.VerifyData(contentData, hash, signatureData))
                {
                    return true;
                }

                throw new SecurityException("No valid signature found.");
            }
        }

        public string GetContent()
        {
            this.IsValidContent();

            return this._content;
        }

        public void Dispose()
        {
        }
    }
}
