/*
 * Reports whether the file of the executing assembly carries an Authenticode signer certificate.
 */
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace IXVEVO.Analytics.Helpers
{
    internal class CurrentAssemblySecurityHelper
    {
        /// <summary>
        /// Re-reads the assembly file on every access and returns true whenever a certificate can
        /// be extracted from it.
        /// </summary>
        public static bool IsSigned
        {
            get
            {
                var path = Assembly.GetExecutingAssembly().Location;
                X509Certificate certificate = null;
                try
                {
                    certificate = X509Certificate.CreateFromSignedFile(path);
                }
                catch (CryptographicException)
                {
                    // if an exception is thrown, there is either no signature, or it is corrupt 
                }
                return certificate != null;
            }
        }
    }
}
