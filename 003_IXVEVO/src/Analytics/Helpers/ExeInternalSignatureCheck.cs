using log4net;
using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace IXVEVO.Analytics.Helpers
{
    internal class ExeInternalSignatureCheck
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(NamedPipeSecurityHelper));

        /// <summary>
        /// Checks if an executable has a valid digital signature
        /// </summary>
        /// <param name="path">The full path of the executable</param>
        /// <returns>True if the executable has a valid digital signature, false if it does not or the method fails</returns>
        public static bool HasValidSignature(string path)
        {
            X509Certificate2 cert = null;
            bool valid = false;
            if (String.IsNullOrEmpty(path))
            {
                throw new ArgumentNullException("Path cannot be empty");
            }
            if (!File.Exists(path))
            {
                throw new ArgumentException("File does not exist.");
            }
            try
            {
                // Reads the Authenticode signer certificate from the file.
                cert = new X509Certificate2(X509Certificate.CreateFromSignedFile(path));
                // Verify checks the certificate chain using the default policy. It does not hash
                // the file itself, so the file's Authenticode signature is verified as well.
                valid = cert.Verify() && DigitalSignatureVerification.Verify(path);

            }
            catch (CryptographicException)
            {
                LOG.Error("CryptographicException in DigitalSignatureCheck.");
            }

            return valid;
        }
    }
}
