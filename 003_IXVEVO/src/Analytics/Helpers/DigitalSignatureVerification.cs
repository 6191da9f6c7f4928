using IXVEVO.SmartHealth.Helpers;

namespace IXVEVO.Analytics.Helpers
{
    /// <summary>
    /// Authenticode check of a file, through the service's WinVerifyTrust check.
    /// </summary>
    internal static class DigitalSignatureVerification
    {
        /// <summary>
        /// True only when the file's signature verifies. Any failure gives false.
        /// </summary>
        public static bool Verify(string fileName)
        {
            return AssemblySignatureAuthentication.Instance.GetPublisher(fileName, out _);
        }
    }
}
