/*
 * A file helper that encrypts text on every write and decrypts it on every read, through a
 * Win32DataProtection built from the application name. The generic write serializes the object to
 * compact JSON and sends it through the string write, so objects are encrypted too. Each failure
 * is swallowed: writes return false and reads return an empty string.
 */
using System;
using System.IO;
using IXVEVO.Analytics.Helpers;
using IXVEVO.Analytics.Security.Cryptography.Win32;
using Newtonsoft.Json;

namespace IXVEVO.Analytics.Security.Cryptography
{
    /// <summary>
    /// Cryptography for IXVEVO Touchpoint, allowing flexible loading of the "_dataProtection" class.
    /// Default data protection is Win32.
    /// </summary>
    internal sealed class CryptographyDataProtection : FileSystemHelper
    {
        private readonly AbsDataProtection _dataProtection;

        public CryptographyDataProtection(string appName, string fileFullName) : this(appName, new FileInfo(fileFullName))
        {

        }

        public CryptographyDataProtection(string appName, FileInfo fileInfo) : base(fileInfo)
        {
            // The base protection constructor loads the installation record and throws
            // ArgumentNullException on a null or empty appName.
            _dataProtection = new Win32DataProtection(appName);
        }

        public override bool CreateOrUpdate(string content)
        {
            try
            {
                return base.CreateOrUpdate(_dataProtection.EncryptDataConversion(content));
            }
            catch (Exception)
            {
            }

            return false;
        }

        public override bool CreateOrUpdate<T>(T data)
        {
            try
            {
                var settings = new JsonSerializerSettings
                {
                    Formatting = Formatting.None,
                    NullValueHandling = NullValueHandling.Ignore
                };

                // This calls this class's string override, so the JSON is encrypted before it
                // reaches the base writer.
                return CreateOrUpdate(JsonConvert.SerializeObject(data, settings));
            }
            catch (Exception)
            {
            }

            return false;
        }

        public override string ReadAllText()
        {
            try
            {
                var data = base.ReadAllText();
                
                // A decryption failure, such as data protected with different entropy, ends in an
                // empty result, which looks the same as an empty file to callers.
                return _dataProtection.DecryptDataConversion(data);
            }
            catch (Exception)
            {
            }

            return string.Empty;
        }
    }
}
