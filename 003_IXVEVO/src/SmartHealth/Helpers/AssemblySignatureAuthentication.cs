/*
 * Checks Authenticode signatures on files through WinVerifyTrust and reads each signer's
 * certificate name, either to return it or to match it against an expected publisher pattern.
 * Validate lays out WINTRUST_FILE_INFO, WINTRUST_DATA and, on OS versions above 6.2,
 * WINTRUST_SIGNATURE_SETTINGS in unmanaged memory. It runs one whole-file verification and, if
 * that passes, verifies each primary and secondary signature in turn, walking its signers through
 * the WTHelper functions. Separate helpers compare a file's version-resource OriginalFilename with
 * an expected name and build System32 paths. A single shared Instance is exposed through a private
 * constructor.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;


namespace IXVEVO.SmartHealth.Helpers
{
    internal class AssemblySignatureAuthentication
    {
        /// <summary>
        /// Instance is therefore the only object. Every call works on locals and readonly fields,
        /// so sharing it carries no per-call state.
        /// </summary>
        private AssemblySignatureAuthentication() { }

        public static readonly AssemblySignatureAuthentication Instance = new AssemblySignatureAuthentication();

        /// <summary>
        /// These values go to native code verbatim, so each must equal the WinTrust value its name
        /// refers to.
        /// </summary>
        const int WTD_UI_NONE = 2, WTD_CHOICE_FILE = 1, WTD_REVOKE_NONE = 0, WTD_REVOKE_WHOLECHAIN = 0x00000001, WTD_STATEACTION_IGNORE = 0x00000000, WTD_STATEACTION_VERIFY = 0x00000001, WTD_STATEACTION_CLOSE = 0x00000002;
        const int WTD_REVOCATION_CHECK_NONE = 0x00000010, WTD_REVOCATION_CHECK_CHAIN_EXCLUDE_ROOT = 0x00000080, WTD_UICONTEXT_EXECUTE = 0x00000000;
        const int WSS_VERIFY_SPECIFIC = 0x00000001, WSS_GET_SECONDARY_SIG_COUNT = 0x00000002, WTD_CHOICE_CATALOG = 2;
        readonly IntPtr hWind = new IntPtr(-1);
        /// <summary>
        /// Copied into unmanaged memory by Validate for every WinVerifyTrust call.
        /// </summary>
        readonly Guid WINTRUST_ACTION_GENERIC_VERIFY_V2 = new Guid("{00AAC56B-CD44-11d0-8CC2-00C04FC295EE}");
        Guid DRIVER_ACTION_VERIFY = new Guid("{F750E6C3-38EE-11D1-85E5-00C04FC295EE}");

        /// <summary>
        /// Allocates an unmanaged copy of the path. The caller owns it and must release it with
        /// FreeHGlobal, as Validate does in its outer finally.
        /// </summary>
        private IntPtr PtrFilePath(String filename)
        {
            Guid pgActionID = new Guid("{00AAC56B-CD44-11d0-8CC2-00C04FC295EE}");
            pgActionID.ToByteArray();
            return System.Runtime.InteropServices.Marshal.StringToHGlobalAuto(filename);
        }

        /// <summary>
        /// No open file handle and no known subject are given, so the file is identified by path
        /// alone. cbStruct carries the marshalled size the native side expects.
        /// </summary>
        private NativeMethods.WINTRUST_FILE_INFO FileINFO(IntPtr ptrFilePath)
        {
            return new NativeMethods.WINTRUST_FILE_INFO
            {
                cbStruct = System.Runtime.InteropServices.Marshal.SizeOf(typeof(NativeMethods.WINTRUST_FILE_INFO)),
                pcwszFilePath = ptrFilePath,
                hFile = IntPtr.Zero,
                pgKnownSubject = IntPtr.Zero
            };
        }

        /// <summary>
        /// Revocation is checked for the whole chain but its root, so a revoked signer fails, and
        /// no UI is shown.
        /// </summary>
        private NativeMethods.WINTRUST_DATA WinTrustData(IntPtr ptrFile)
        {
            // dwStateAction starts as IGNORE for Validate's first whole-file call; the
            // per-signature loop later switches it to VERIFY and then CLOSE.
            return new NativeMethods.WINTRUST_DATA
            {
                cbStruct = System.Runtime.InteropServices.Marshal.SizeOf(typeof(NativeMethods.WINTRUST_DATA)),
                pPolicyCallbackData = IntPtr.Zero,
                pSIPClientData = IntPtr.Zero,
                dwUIChoice = WTD_UI_NONE,
                fdwRevocationChecks = WTD_REVOKE_WHOLECHAIN,
                dwUnionChoice = WTD_CHOICE_FILE,
                pFile = ptrFile,     // pointer to WinTrustFileInfo
                dwStateAction = WTD_STATEACTION_IGNORE,
                hWVTStateData = IntPtr.Zero,
                pwszURLReference = IntPtr.Zero,
                dwProvFlags = WTD_REVOCATION_CHECK_CHAIN_EXCLUDE_ROOT,
                dwUIContext = WTD_UICONTEXT_EXECUTE,
                pSignatureSettings = IntPtr.Zero
            };
        }

        private IntPtr PtrSignatureSettings(ref NativeMethods.WINTRUST_SIGNATURE_SETTINGS signatureSettings)
        {
            signatureSettings = new NativeMethods.WINTRUST_SIGNATURE_SETTINGS();
            var isDriverActionVerify = Environment.OSVersion.Version > new Version(6, 2, 0, 0);
            IntPtr ptrSigSetting = IntPtr.Zero;
            if (isDriverActionVerify)
            {
                signatureSettings = new NativeMethods.WINTRUST_SIGNATURE_SETTINGS
                {
                    cbStruct = System.Runtime.InteropServices.Marshal.SizeOf(typeof(NativeMethods.WINTRUST_SIGNATURE_SETTINGS)),
                    dwIndex = 0,
                    dwFlags = WSS_GET_SECONDARY_SIG_COUNT,
                    cSecondarySigs = 0,
                    dwVerifiedSigIndex = 0,
                    pCryptoPolicy = IntPtr.Zero
                };
                // Only allocated here; Validate copies sigSettings into it before the first
                // WinVerifyTrust call.
                ptrSigSetting = System.Runtime.InteropServices.Marshal.AllocHGlobal(signatureSettings.cbStruct);
            }
            return ptrSigSetting;
        }

        /// <summary>
        /// Reads the signer at idxSigner from the provider data and reports its hash algorithm's
        /// friendly name through algorithm when the OID resolves. It returns a certificate from
        /// that signer, or null when the signer has no hash OID or the certificate entry is empty.
        /// Validate calls it before closing the verification state these pointers come from.
        /// </summary>
        private X509Certificate2 GetSignaturesFromAssembly(IntPtr ptrProvData, int idxSigner, ref string algorithm)
        {
            X509Certificate2 certCS = null;
            var signerPtr = NativeMethods.WTHelperGetProvSignerFromChain(ptrProvData, idxSigner, false, 0);
            var providerSigner = (NativeMethods.CRYPT_PROVIDER_SGNR)System.Runtime.InteropServices.Marshal.PtrToStructure(signerPtr, typeof(NativeMethods.CRYPT_PROVIDER_SGNR));
            var signerInfo = (NativeMethods.CMSG_SIGNER_INFO)System.Runtime.InteropServices.Marshal.PtrToStructure(providerSigner.psSigner, typeof(NativeMethods.CMSG_SIGNER_INFO));
            if (signerInfo.HashAlgorithm.pszObjId != IntPtr.Zero)
            {
                string oid = System.Runtime.InteropServices.Marshal.PtrToStringAnsi(signerInfo.HashAlgorithm.pszObjId);
                if (oid != null)
                {
                    var info = System.Security.Cryptography.Oid.FromOidValue(oid, System.Security.Cryptography.OidGroup.All);
                    if (info != null)
                    {
                        algorithm = info.FriendlyName;
                    }
                }
                var cryptSignerPtr = NativeMethods.WTHelperGetProvCertFromChain(signerPtr, idxSigner);
                var cryptSigner = (NativeMethods.CRYPT_PROVIDER_CERT)System.Runtime.InteropServices.Marshal.PtrToStructure(cryptSignerPtr, typeof(NativeMethods.CRYPT_PROVIDER_CERT));
                // A zero cbStruct marks an empty certificate entry, so no certificate is built and
                // null is returned.
                if (cryptSigner.cbStruct > 0)
                {
                    certCS = new X509Certificate2(cryptSigner.pCert);
                }
            }
            return certCS;
        }

        /// <summary>
        /// Builds a chain with revocation checks off and tolerates expired or not-yet-valid
        /// certificates. It returns true only when Build succeeds, and any exception gives false.
        /// </summary>
        private bool CertificateValidation(X509Certificate2 certificate)
        {
            bool isCertificateValidated = false;
            try
            {
                using (X509Chain x509Chain = new X509Chain())
                {
                    X509ChainPolicy policy = new X509ChainPolicy
                    {
                        RevocationMode = X509RevocationMode.NoCheck,
                        RevocationFlag = X509RevocationFlag.ExcludeRoot,

                        VerificationFlags = X509VerificationFlags.IgnoreNotTimeValid |
                        X509VerificationFlags.IgnoreRootRevocationUnknown
                    };

                    x509Chain.ChainPolicy = policy;

                    if (x509Chain.Build(certificate))
                    {
                        var statuses = x509Chain.ChainStatus;
                        isCertificateValidated = true;
                    }
                    else
                    {
                        string res = string.Empty;

                        foreach (X509ChainStatus some in x509Chain.ChainStatus)
                        {
                            res += some.Status.ToString() + " | ";
                        }
                    }
                }

                return isCertificateValidated;
            }
            catch (Exception e)
            {
                return isCertificateValidated;
            }
        }

        /// <summary>
        /// Joins a bare name onto the system directory, so "kernel32.dll" becomes &lt;system
        /// directory&gt;\kernel32.dll.
        /// </summary>
        public string WinSys32FullPath(string fileName)
        {
            return Path.Combine(Environment.SystemDirectory, fileName);
        }

        /// <summary>
        /// Accepts a System32 file by its version resource alone, passing the same name as both the
        /// file name and the expected OriginalFilename.
        /// </summary>
        public bool ValidateSystemFileWithNoSig(string originalFileName)
        {
            var filePath = WinSys32FullPath(originalFileName);
            return ValidateOriginalFileName(filePath, originalFileName);
        }

        /// <summary>
        /// Any exception gives false, including the one raised when a null expected name reaches
        /// Equals. An empty expected name means the file's own name must match OriginalFilename.
        /// </summary>
        public bool ValidateOriginalFileName(string filePath, string originalFileName)
        {
            try
            {
                var fileInfo = FileVersionInfo.GetVersionInfo(filePath);
                if (fileInfo != null)
                {
                    if (fileInfo.OriginalFilename != null)
                    {
                        //FileVersionInfo::OriginalFilename returns "RegistryService.exe.mui" if filePath are double clicked in system32 folder.
                        //Hence to avoid such case, we map OriginalFilename with actual filePath name without removing the mui extension
                        if (fileInfo.OriginalFilename.EndsWith(".mui", StringComparison.InvariantCultureIgnoreCase))
                        {
                            // For OriginalFilename "Foo.exe.mui" this gives "Foo.exe", which is
                            // compared with the on-disk name and not with originalFileName.
                            var fileName = Path.GetFileNameWithoutExtension(fileInfo.OriginalFilename);
                            return Path.GetFileName(filePath).Equals(fileName, StringComparison.InvariantCultureIgnoreCase);
                        }
                        else
                        {
                            if (originalFileName == string.Empty)
                            {
                                return Path.GetFileName(filePath).Equals(fileInfo.OriginalFilename, StringComparison.InvariantCultureIgnoreCase);
                            }
                            else
                            {
                                return originalFileName.Equals(fileInfo.OriginalFilename, StringComparison.InvariantCultureIgnoreCase);
                            }
                        }
                    }
                    else
                    {
                        // With no OriginalFilename in the version resource, the file passes only
                        // when no particular name was expected.
                        return originalFileName == string.Empty;
                    }
                }
                else
                {
                    return originalFileName == string.Empty;
                }
            }
            catch (Exception e)
            {
                return false;
            }
        }

        public bool ValidateSignaturesFromAssembly(string fileName, string publisher)
        {
            // Strips quotes, apostrophes, spaces and backslashes from both ends, so a quoted path
            // with a trailing space comes back bare.
            char[] charsToTrim = { '"', ' ', '\'', '\\' };

            // clean the path
            var filePath = fileName.Trim(charsToTrim);
            // The same publisher value is both the pattern and the out target. Its value is read
            // before the call, and Validate copies it into the out parameter, so the regex still
            // sees it. The pattern is anchored to the whole signer name, so "Alpha|Beta" accepts a
            // signer named exactly Alpha or exactly Beta.
            return Validate(filePath, out publisher, false, publisher);
        }

        /// <summary>
        /// On success publisher holds a signer's simple name, and with several signers the last one
        /// read wins; on failure it stays empty.
        /// </summary>
        public bool GetPublisher(string fileName, out string publisher)
        {
            return Validate(fileName, out publisher, true, string.Empty);
        }

        /// <summary>
        /// Returns true if any signer of any verified signature qualifies; nothing resets isValid
        /// afterwards, except the catch, which clears it on any exception.
        /// </summary>
        private bool Validate(string fileName, out string publisher, bool getPublisher, string oPublisher)
        {
            bool isValid = false;
            byte[] actionGenericVerifyV2 = WINTRUST_ACTION_GENERIC_VERIFY_V2.ToByteArray();
            NativeMethods.WINTRUST_DATA trustData = new NativeMethods.WINTRUST_DATA();

            // Assigned first so the out parameter is set on every path; only publisher-reading
            // mode overwrites it.
            publisher = oPublisher;
            IntPtr filePathPtr = PtrFilePath(fileName);
            IntPtr pWintrustFileInfo = IntPtr.Zero;
            IntPtr pSigSettings = IntPtr.Zero;
            IntPtr actionId = IntPtr.Zero;
            IntPtr securityHandle = IntPtr.Zero;
            IntPtr ptrData = IntPtr.Zero;

            try
            {
                // Generic chunk of code to prepare a call to the WinVerifyTrust function
                NativeMethods.WINTRUST_FILE_INFO fileInfo = FileINFO(filePathPtr);
                // Each unmanaged block is freed by its own nested finally, which then zeroes its
                // pointer, so the outer finally's non-zero checks cannot free it a second time.
                pWintrustFileInfo = System.Runtime.InteropServices.Marshal.AllocHGlobal(fileInfo.cbStruct);
                try
                {
                    System.Runtime.InteropServices.Marshal.StructureToPtr(fileInfo, pWintrustFileInfo, true);
                    // WINTRUST_DATA structure initialization
                    trustData = WinTrustData(pWintrustFileInfo);
                    NativeMethods.WINTRUST_SIGNATURE_SETTINGS sigSettings = new NativeMethods.WINTRUST_SIGNATURE_SETTINGS();
                    // On OS versions at or below 6.2 this is zero, pSignatureSettings stays zero
                    // and cSecondarySigs stays 0, so exactly one signature pass follows.
                    pSigSettings = PtrSignatureSettings(ref sigSettings);

                    try
                    {
                        if (pSigSettings != IntPtr.Zero)
                        {
                            System.Runtime.InteropServices.Marshal.StructureToPtr(sigSettings, pSigSettings, true);
                            trustData.pSignatureSettings = pSigSettings;
                        }

                        actionId = System.Runtime.InteropServices.Marshal.AllocHGlobal(actionGenericVerifyV2.Length);
                        try
                        {
                            // WinVerifyTrust takes the action GUID by pointer, hence the byte copy
                            // into unmanaged memory.
                            System.Runtime.InteropServices.Marshal.Copy(actionGenericVerifyV2, 0, actionId, actionGenericVerifyV2.Length);
                            ptrData = System.Runtime.InteropServices.Marshal.AllocHGlobal(trustData.cbStruct);
                            try
                            {
                                System.Runtime.InteropServices.Marshal.StructureToPtr(trustData, ptrData, true);
                                // This first call verifies the file as a whole, and its status
                                // alone decides whether any signatures are examined. The CLOSE
                                // calls after it run before uiStatus is tested, so they happen
                                // whatever the result.
                                int uiStatus = NativeMethods.WinVerifyTrust(hWind, actionId, ptrData);
                                trustData.dwStateAction = WTD_STATEACTION_CLOSE;
                                System.Runtime.InteropServices.Marshal.StructureToPtr(trustData, ptrData, true);
                                NativeMethods.WinVerifyTrust(hWind, actionId, ptrData);
                                trustData.dwStateAction = WTD_STATEACTION_CLOSE;
                                System.Runtime.InteropServices.Marshal.StructureToPtr(trustData, ptrData, true);
                                NativeMethods.WinVerifyTrust(hWind, actionId, ptrData);

                                // Validation round 1
                                if (uiStatus == 0)
                                {
                                    if (pSigSettings != IntPtr.Zero)
                                    {
                                        // Read back because the native call filled cSecondarySigs
                                        // in the unmanaged block, which was set up with
                                        // WSS_GET_SECONDARY_SIG_COUNT.
                                        sigSettings = (NativeMethods.WINTRUST_SIGNATURE_SETTINGS)System.Runtime.InteropServices.Marshal.PtrToStructure(pSigSettings, typeof(NativeMethods.WINTRUST_SIGNATURE_SETTINGS));
                                    }

                                    // The primary signature plus the secondaries: a cSecondarySigs
                                    // of 1 gives countSigners 2, so indexes 0 and 1 are each
                                    // verified.
                                    int countSigners = sigSettings.cSecondarySigs + 1;
                                    for (int idxSigner = 0; idxSigner < countSigners; idxSigner++)
                                    {
                                        if (pSigSettings != IntPtr.Zero)
                                        {
                                            // WSS_VERIFY_SPECIFIC with dwIndex makes this pass
                                            // verify only the signature at idxSigner.
                                            sigSettings.dwIndex = idxSigner;
                                            sigSettings.dwFlags = WSS_VERIFY_SPECIFIC;
                                            System.Runtime.InteropServices.Marshal.StructureToPtr(sigSettings, pSigSettings, true);
                                        }
                                        // VERIFY keeps the verification state open so provider
                                        // data can be read. Clearing hWVTStateData starts each
                                        // pass with fresh state, which the finally below closes.
                                        trustData.dwStateAction = WTD_STATEACTION_VERIFY;
                                        trustData.hWVTStateData = IntPtr.Zero;
                                        System.Runtime.InteropServices.Marshal.StructureToPtr(trustData, ptrData, true);
                                        uiStatus = NativeMethods.WinVerifyTrust(hWind, actionId, ptrData);

                                        try
                                        {
                                            // Validation round 2
                                            if (uiStatus == 0)
                                            {
                                                // WinVerifyTrust wrote hWVTStateData into the
                                                // unmanaged copy, while the managed trustData still
                                                // holds zero, so it is read back.
                                                trustData = (NativeMethods.WINTRUST_DATA)System.Runtime.InteropServices.Marshal.PtrToStructure(ptrData, typeof(NativeMethods.WINTRUST_DATA));
                                                // get provider data
                                                IntPtr providerData = NativeMethods.WTHelperProvDataFromStateData(trustData.hWVTStateData);
                                                NativeMethods.CRYPT_PROVIDER_DATA cryptProvider = (NativeMethods.CRYPT_PROVIDER_DATA)System.Runtime.InteropServices.Marshal.PtrToStructure(providerData, typeof(NativeMethods.CRYPT_PROVIDER_DATA));
                                                for (int idxSigner1 = 0; idxSigner1 < cryptProvider.csSigners; idxSigner1++)
                                                {
                                                    string algorithm = "";
                                                    using (X509Certificate2 certDSA = GetSignaturesFromAssembly(providerData, idxSigner1, ref algorithm))
                                                    {
                                                        // In publisher-reading mode every signer sets
                                                        // isValid; otherwise one signer whose name matches
                                                        // the pattern is enough.
                                                        string signerSimpleName = certDSA.GetNameInfo(X509NameType.SimpleName, false);
                                                        if (getPublisher)
                                                        {
                                                            publisher = signerSimpleName;
                                                            isValid = true;
                                                        }
                                                        else if (Regex.IsMatch(signerSimpleName, @"\A(?:" + publisher + @")\z"))
                                                        {
                                                            isValid = true;
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                        finally
                                        {
                                            // Runs even if reading signers throws, so the state
                                            // this pass opened is closed before the next index.
                                            trustData.dwStateAction = WTD_STATEACTION_CLOSE;
                                            System.Runtime.InteropServices.Marshal.StructureToPtr(trustData, ptrData, true);
                                            NativeMethods.WinVerifyTrust(hWind, actionId, ptrData);
                                        }
                                    }
                                }
                            }
                            finally
                            {
                                // Zeroed after freeing so the outer finally skips this block.
                                System.Runtime.InteropServices.Marshal.FreeHGlobal(ptrData);
                                ptrData = IntPtr.Zero;
                            }
                        }
                        finally
                        {
                            System.Runtime.InteropServices.Marshal.FreeHGlobal(actionId);
                            actionId = IntPtr.Zero;
                        }
                    }
                    finally
                    {
                        if (pSigSettings != IntPtr.Zero)
                        {
                            System.Runtime.InteropServices.Marshal.FreeHGlobal(pSigSettings);
                            pSigSettings = IntPtr.Zero;
                        }
                    }
                }
                finally
                {
                    System.Runtime.InteropServices.Marshal.FreeHGlobal(pWintrustFileInfo);
                    pWintrustFileInfo = IntPtr.Zero;
                }
            }
            catch
            {
                // Any exception during preparation or signer reading fails the whole check, even
                // if an earlier signer had already matched.
                isValid = false;
            }
            finally
            {
                if (filePathPtr != IntPtr.Zero)
                {
                    // filePathPtr is freed only here; the other pointers are normally already zero
                    // from their nested finally blocks.
                    System.Runtime.InteropServices.Marshal.FreeHGlobal(filePathPtr);
                }
                if (pWintrustFileInfo != IntPtr.Zero)
                {
                    System.Runtime.InteropServices.Marshal.FreeHGlobal(pWintrustFileInfo);
                }
                if (pSigSettings != IntPtr.Zero)
                {
                    System.Runtime.InteropServices.Marshal.FreeHGlobal(pSigSettings);
                }
                if (actionId != IntPtr.Zero)
                {
                    System.Runtime.InteropServices.Marshal.FreeHGlobal(actionId);
                }
                if (securityHandle != IntPtr.Zero)
                {
                    NativeMethods.CloseHandle(securityHandle);
                }
                if (securityHandle != IntPtr.Zero)
                {
                    NativeMethods.CloseHandle(securityHandle);
                }
                if (ptrData != IntPtr.Zero)
                {
                    System.Runtime.InteropServices.Marshal.FreeHGlobal(ptrData);
                }
            }

            return isValid;
        }

    }
}
