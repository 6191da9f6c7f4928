/*
 * Checks two kinds of signatures. VerifySignedJson and VerifySignedString verify an RSA SHA-512
 * signature over text. They split their input into Content and Signature and then call
 * CheckSignature, which reads those properties with PublicKey, so a caller using CheckSignature
 * directly must set all three first. The static methods check signed files.
 * VerifyStrongFileSignature matches a hash of the signing certificate's public key against known
 * values, then requires NativeMethods.ValidateSignedFile and a certificate chain check.
 * VerifyFileSignature compares the publisher that ValidateSignedFile reports.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using IXVEVO.SmartHealth.Helpers;
using log4net;


namespace IXVEVO.SmartHealthLib.Utils
{
    class SignatureManager
    {

        public static string TACLIENT_PUBLIC_KEY = "<RSAKeyValue><Modulus>tYFP0GoAjXvNYK3Cx8HZcxP23FMNkdx6WK5HczXoFq1w25/6GjVeIQW9zshJftyCgA5HFO4j8zPhQX9ufFoE7dtrzA9n01P6oQdEfeyzYiaKGqq1dkNFm8cmb1y2BgG/nQ5NU+XQ/YkGQhbGfF7TvbfptJ6AAAFPrCwC4HZjfPU=</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

        private static readonly ILog LOG = LogManager.GetLogger(typeof (SignatureManager));
        /// <summary>
        /// Default accepted value, compared as a string with the CryptoUtils.HashWithSha512 result
        /// for a signing certificate's public key in VerifyStrongFileSignature.
        /// </summary>
        private const string INTERNAL_CONTENT_HASH = "xy3W3vVdYew3ETxmvFCfiDnfNeu94m5g5NPLAVi6bvaG45Hyc9X/h28RcyFkQzhzsaD14YXaZ1kBbAC+7pKFCw==";
        #region Public Properties
        public String PrivateKey { get; set; }
        public String PublicKey { get; set; }
        public String Content { get; set; }
        public String Signature { get; set; }
        #endregion
        #region Constructors
        /// <summary>
        /// Leaves both keys empty. PublicKey must be set to RSA key XML before any verification,
        /// since CheckSignature loads it with FromXmlString.
        /// </summary>
        public SignatureManager() : this("", "")
        {
        }

        public SignatureManager(String privatekey, String publickey)
        {
            PrivateKey = privatekey;
            PublicKey = publickey;
        }
        #endregion

        #region Methods
        /// <summary>
        /// The signed bytes are the Payload serialized with no indentation, so the check ignores
        /// the JSON's original whitespace but depends on property order. A missing field, a bad key
        /// or a failed verification step is logged at Debug and gives false.
        /// </summary>
        public bool VerifySignedJson(JObject signedJson)
        {
            try
            {
                this.Signature = signedJson["Signature"].Value<string>();

                this.Content = signedJson["Payload"].ToString(Formatting.None);

                this.Signature = Signature;
                Content = Content;
                return CheckSignature();
            }
            catch (Exception ex)
            {
                LOG.Debug("Error Occured during signature check: " + ex.Message);
                return false;
            }

        }


        /// <summary>
        /// The signature is the text after the last CRLF, and the content is everything before it.
        /// Example: "abc\r\nsig" gives content "abc" and signature "sig". Unlike VerifySignedJson,
        /// exceptions from CheckSignature propagate to the caller.
        /// </summary>
        public bool VerifySignedString(string signedString)
        {


            // get the signature
            string signature = signedString.Substring(signedString.LastIndexOf("\r\n") + 2);
            // remove the signature
            string cleanString = signedString.Remove(signedString.LastIndexOf("\r\n"));
            this.Signature = signature;
            this.Content = cleanString;
            return CheckSignature();

        }

        /// <summary>
        /// Content is encoded as UTF-16LE (Encoding.Unicode) before hashing with SHA-512, so the
        /// signer must have signed those same UTF-16 bytes. A signature over the UTF-8 bytes of the
        /// same text would not verify. A Signature that is not valid base64 throws FormatException.
        /// </summary>
        public bool CheckSignature()
        {
            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
            {
                rsa.FromXmlString(PublicKey);

                RSAParameters publicParams = rsa.ExportParameters(false);

             
                byte[] signatureBytes = Convert.FromBase64String(Signature); ;
                byte[] contentByte = Encoding.Unicode.GetBytes(Content);

                return rsa.VerifyData(contentByte, new SHA512CryptoServiceProvider(), signatureBytes);


            }
        }

        /// <summary>
        /// Same split as VerifySignedString: keeps only the text before the last CRLF.
        /// </summary>
        public string RemoveSignature(string signedString)
        {
            // remove the signature
            return signedString.Remove(signedString.LastIndexOf("\r\n"));

        }
        // Verify a strong file signature using X509 Certificate.
        
        public static bool VerifyStrongFileSignature(FileInfo file, List<string> contentHashes, String internalContentHash = INTERNAL_CONTENT_HASH)
        {

            try
            {
                // A null file gives false, and the outer catch turns any other failure into false
                // as well.
                if (file != null)
                {
                    LogWrapper.WriteLog(" Verifying signature for file {0}" + file.FullName);

                    X509Certificate certificate = null;
                    try
                    {
                        // CreateFromSignedFile throws for a file with no embedded signature, and
                        // the inner catch handles it. The key hash is accepted when it equals
                        // internalContentHash or is listed in contentHashes; with a null list,
                        // only internalContentHash is accepted.
                        certificate = X509Certificate.CreateFromSignedFile(file.FullName);

                        // create a hash of the public key
                        string thumbprint = CryptoUtils.HashWithSha512(new X509Certificate2(certificate).GetPublicKey());

                        // check to see if the content hash of the certificate is in our list of content hashes
                        if (thumbprint != internalContentHash && ((contentHashes == null) || (contentHashes != null && !contentHashes.Contains(thumbprint))))
                        {
                            LOG.Error("The file digital " + file.ToString() + " signature is unknown");
                            return false;
                        }

                    }
                    catch (Exception ex)
                    {
                        LogWrapper.WriteLog("No digital signature found or it is invalid for file '"+ file.FullName + "'.");
                        return false;
                    }

                    // The certificate says nothing of the content: the file's own signature must
                    // verify too. Passing null skips revocation checking entirely.
                    return NativeMethods.ValidateSignedFile(file.FullName, out _) && SignatureManager.VerifyCertificate(certificate, null);
                }
                else
                {
                    return false;
                }
            }
            catch (Exception ex)
            {
                return false;
            }
        }

        // Verify a file signature using WinTrust.
        public static bool VerifyFileSignature(String targetFile, String publisher)
        {
            // Returns true only when ValidateSignedFile succeeds and the publisher it reports
            // equals publisher exactly, case included. A mismatch is logged.
            string certTrustedPublisher=string.Empty;

            if (NativeMethods.ValidateSignedFile(targetFile, out certTrustedPublisher, true, string.Empty))
            {
                if (publisher ==  certTrustedPublisher)
                    return true;
                else
                    LOG.Error("Publisher mismatch");
            }

            return false;
        }

        // Verify a certificate's validity and trust.
        public static bool VerifyCertificate(X509Certificate certificate, bool? online)
        {
            
           // online selects revocation checking: null means none, false means offline, and true
           // means online followed by a second offline pass.
           bool isTrusted = true;

          

             // verify the chain
             var chain = new X509Chain();
            chain.ChainPolicy.RevocationFlag = X509RevocationFlag.EntireChain;

            if (online != null)
            {
                chain.ChainPolicy.RevocationMode = online.Value ? X509RevocationMode.Online : X509RevocationMode.Offline;
            }
            else
            {
                chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
            }

            // A one-minute limit applies to each URL fetch during online revocation checks, and
            // validity times are judged against the local current time.
            chain.ChainPolicy.UrlRetrievalTimeout = new TimeSpan(0, 1, 0);
            chain.ChainPolicy.VerificationFlags = X509VerificationFlags.NoFlag;
            chain.ChainPolicy.VerificationTime = DateTime.Now;

            var cert2 = new X509Certificate2(certificate);

            try
            {

                bool chainIsValid = chain.Build(cert2);
                if (!chainIsValid)
                {
                    // Statuses are gathered from the chain and from each element, then NoError and
                    // NotTimeValid are dropped. An expired or not-yet-valid certificate therefore
                    // stays trusted when nothing else failed. Example: a chain whose only problem
                    // is an expired leaf builds as invalid, but errors ends empty and isTrusted
                    // stays true.
                    List<X509ChainStatus> errors = new List<X509ChainStatus>(chain.ChainStatus);
                    foreach (X509ChainElement element in chain.ChainElements)
                    {
                        errors.AddRange(element.ChainElementStatus);
                    }
                    errors = errors.Where(error => (error.Status != X509ChainStatusFlags.NoError) && (error.Status != X509ChainStatusFlags.NotTimeValid)).ToList();

                    // if any errors remain, 
                    if (errors.Count != 0)
                    {
                        if (online != null)
                        {
                            LogWrapper.WriteLog(" The chain of trust for the certificate is invalid. Revocation check was done {0}" + (online.Value ? "online" : "offline"));
                        }
                        else
                        {
                            LogWrapper.WriteLog(" The chain of trust for the certificate is invalid. No revocation check was done");
                        }
                        isTrusted = false;
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception from building the chain counts as untrusted.
                LogWrapper.WriteLog(" Failed to build chain of trust for certificate" + ex.Message);
                isTrusted = false;
            }

            {
                // an online pass must hold offline too; an online failure stands
                if (isTrusted && online != null && online.Value)
                {
                    // The recursive call passes false, so it cannot recurse again, and at most two
                    // chain builds happen.
                    isTrusted = VerifyCertificate(certificate, false);
                }
            }
            return isTrusted;
        }
        #endregion
    }
}
