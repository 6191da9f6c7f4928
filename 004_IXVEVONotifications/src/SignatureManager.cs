/*
 * Verifies RSA signatures made with SHA-512 over the UTF-16LE bytes of a text, using an
 * XML-encoded public key that defaults to the embedded constant. VerifySignedJson and
 * VerifySignedString store the content and signature in the Content and Signature properties, and
 * CheckSignature reads them back, so these calls share instance state. VerifyContentWithSignature
 * takes both as arguments and leaves the properties unchanged.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Security.Cryptography;
using System.Text;

namespace IXVEVO.Notifications
{
    public class SignatureManager
    {
        /// <summary>
        /// Public key used by the parameterless constructor.
        /// </summary>
        const string TACLIENT_PUBLIC_KEY = "<RSAKeyValue><Modulus>tYFP0GoAjXvNYK3Cx8HZcxP23FMNkdx6WK5HczXoFq1w25/6GjVeIQW9zshJftyCgA5HFO4j8zPhQX9ufFoE7dtrzA9n01P6oQdEfeyzYiaKGqq1dkNFm8cmb1y2BgG/nQ5NU+XQ/YkGQhbGfF7TvbfptJ6AAAFPrCwC4HZjfPU=</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

        public string PrivateKey { get; set; }
        public string PublicKey { get; set; }
        public string Content { get; set; }
        public string Signature { get; set; }

        public SignatureManager(string privatekey, string publickey)
        {
            this.PrivateKey = privatekey;
            this.PublicKey = publickey;
        }

        public SignatureManager()
        {
            this.PrivateKey = "";
            this.PublicKey = TACLIENT_PUBLIC_KEY; // default public key
        }

        public bool VerifySignedJson(JObject signedJson)
        {
            try
            {
                Signature = ((string)signedJson["Signature"]);
                // The payload is reserialized without formatting, so the signer must have signed
                // that compact form. A missing field or any other error returns false.
                Content = signedJson["Payload"].ToString(Newtonsoft.Json.Formatting.None);
                return CheckSignature();
            }
            catch
            { return false; }
        }

        public bool VerifySignedString(string signedString)
        {

            // Splits at the last CRLF: "abc\r\nSIG" gives content "abc" and signature "SIG". Input
            // without a CRLF makes Remove(-1) throw, and this method has no catch.
            string signature = signedString.Substring(signedString.LastIndexOf("\r\n") + 2);
            string content = signedString.Remove(signedString.LastIndexOf("\r\n"));
            this.Signature = signature;
            this.Content = content;
            return CheckSignature();
        }


        private bool CheckSignature()
        {
            using RSACryptoServiceProvider rsaCsp = new RSACryptoServiceProvider();

            rsaCsp.FromXmlString(this.PublicKey);

            rsaCsp.ExportParameters(false);
            byte[] signatureBytes = Convert.FromBase64String(Signature);
            // Encoding.Unicode is UTF-16LE, so a signature over the UTF-8 bytes of the same text
            // would not verify.
            byte[] contentBytes = Encoding.Unicode.GetBytes(Content);
            using SHA512CryptoServiceProvider sha512 = new SHA512CryptoServiceProvider();
            return (rsaCsp.VerifyData(contentBytes, sha512, signatureBytes));
        }

        public bool VerifyContentWithSignature(string signature, string content)
        {
            using RSACryptoServiceProvider rsaCsp = new RSACryptoServiceProvider();

            rsaCsp.FromXmlString(this.PublicKey);

            rsaCsp.ExportParameters(false);
            // The signature must be Base64. Invalid text throws FormatException.
            byte[] signatureBytes = Convert.FromBase64String(signature);
            byte[] contentBytes = Encoding.Unicode.GetBytes(content);
            using SHA512CryptoServiceProvider sha512 = new SHA512CryptoServiceProvider();
            return (rsaCsp.VerifyData(contentBytes, sha512, signatureBytes));
        }
    }
}
