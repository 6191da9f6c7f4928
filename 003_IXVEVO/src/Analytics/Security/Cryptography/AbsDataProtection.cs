using System;
using System.Text;
using IXVEVO.Analytics.Helpers;

namespace IXVEVO.Analytics.Security.Cryptography
{
    /// <summary>
    /// The Generalized & Abstracted Class of DataProtection derived for the Injection of Encryption functionality in the App Telemetry Class
    /// </summary>
    internal abstract class AbsDataProtection
    {
        /// <summary>
        /// Function stub/definition for the derived classes to specifically implement the DataConversion routines.
        /// </summary>
        /// <param name="input">The plain text to be encrypted.</param>
        /// <returns>Cypher/ Encrypted Text.</returns>
        internal abstract string EncryptDataConversion(string input);

        /// <summary>
        /// Function stub/definition for the derived classes to specifically implement the DataConversion routines.
        /// </summary>
        /// <param name="input">The cypher/encrypted text to be decrypted.</param>
        /// <returns>Plain Text.</returns>
        internal abstract string DecryptDataConversion(string input);

        /// <summary>
        /// The Key is generated from the AppInstallationUuidHelper Static Instance's DataHash.
        /// </summary>
        /// <seealso cref="AppInstallationUuidHelper"/>
        protected static string SymmetricKeyContent { get; private set; }

        /// <summary>
        /// The VectorContent is generated from the AppInstallationUuidHelper Static Instance's DataHash
        /// That is now partially overlapping with SymmetricKeyContent.
        /// </summary>
        /// <seealso cref="AppInstallationUuidHelper"/>
        protected static string VectorContent { get; private set; }

        /// <summary>
        /// Gets or sets the application installation uuid.
        /// </summary>
        /// <value>The application installation uuid.</value>
        protected virtual AppInstallationUuidHelper AppInstallationUuid { get; private set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="AbsDataProtection"/> class.
        /// </summary>
        /// <param name="appName">The Application Name.</param>
        /// <exception cref="System.ArgumentNullException">The AppName cannot be Null/Empty</exception>
        protected AbsDataProtection(string appName)
        {
            if (!string.IsNullOrEmpty(appName))
            {
                AppInstallationUuid = AppInstallationUuidHelper.LoadViaAppName(appName);
                InitalizeSymmetricVectorContent();
            }
            else
            {
                throw new ArgumentNullException("AppName cannot be Null/Empty");
            }
        }

        /// <summary>
        /// Initializes the symmetric vector content.
        /// </summary>
        protected virtual void InitalizeSymmetricVectorContent()
        {
            // The key and vector are static, so they are computed once per process from the first
            // loaded installation hash and shared by all instances.
            if (string.IsNullOrEmpty(SymmetricKeyContent) || string.IsNullOrEmpty(VectorContent))
            {
                var hashContents = Encoding.ASCII.GetBytes(AppInstallationUuid.Hash);
                // With a 64-byte hash, divider is 32. The key takes bytes 0 to 31 and the vector
                // takes bytes 31 to 62, so one byte overlaps and the last byte is never used.
                var divider = hashContents.Length / 2;
                var temp = new byte[divider];

                Array.Copy(hashContents, 0, temp, 0, divider);
                SymmetricKeyContent = Convert.ToBase64String(temp);

                // For an odd length, divider - 1 + divider is one short of the full length, so the
                // copy always stays in range. A one-character hash would give divider 0, an empty
                // key, and a copy from index -1 that throws.
                Array.Copy(hashContents, divider - 1, temp, 0, divider);
                VectorContent = Convert.ToBase64String(temp);
            }
        }

        /// <summary>
        /// Clears both values first, because the initializer only recomputes when one of them is
        /// empty.
        /// </summary>
        protected virtual void ResetSymmetricVectorContent()
        {
            SymmetricKeyContent = string.Empty;
            VectorContent = string.Empty;

            InitalizeSymmetricVectorContent();
        }
    }
}
