/*
 * Declares the WinTrust structures and functions for Authenticode checks, plus two kernel32
 * imports. A WINTRUST_DATA describes the file to WinVerifyTrust, and its state handle can then be
 * walked with the WTHelper functions: to provider data, to each signer, and to each certificate in
 * that signer's chain. ValidateSignedFile itself does not use these imports; it hands the work to
 * AssemblySignatureAuthentication.
 */
using System;
using System.Runtime.InteropServices;

namespace IXVEVO.SmartHealth.Helpers
{
    /// <summary>
    /// WinTrust (Authenticode) and kernel32 imports, and the signed-file check built on
    /// AssemblySignatureAuthentication.
    /// </summary>
    internal static class NativeMethods
    {
        /// <summary>
        /// cbStruct must hold this structure's own size in bytes, as WinTrust requires of every
        /// structure that has one.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal struct WINTRUST_FILE_INFO
        {
            public int cbStruct;
            /// <summary>
            /// Points to a native wide-character path, so the caller must allocate it and keep it
            /// alive for the whole WinVerifyTrust call.
            /// </summary>
            public IntPtr pcwszFilePath;
            public IntPtr hFile;
            public IntPtr pgKnownSubject;
        }

        /// <summary>
        /// Field order and IntPtr widths must match the native WINTRUST_DATA. Pointer fields change
        /// size between 32-bit and 64-bit processes, so the structure's size differs too.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal struct WINTRUST_DATA
        {
            public int cbStruct;
            public IntPtr pPolicyCallbackData;
            public IntPtr pSIPClientData;
            public int dwUIChoice;
            public int fdwRevocationChecks;
            /// <summary>
            /// This chooses what pFile points to; for a file check, it is a WINTRUST_FILE_INFO.
            /// </summary>
            public int dwUnionChoice;
            public IntPtr pFile;
            /// <summary>
            /// The state action controls whether WinVerifyTrust keeps its state in hWVTStateData.
            /// That kept state must later be released by another call with a close action.
            /// </summary>
            public int dwStateAction;
            /// <summary>
            /// Holds the state handle that WTHelperProvDataFromStateData turns into a
            /// CRYPT_PROVIDER_DATA pointer.
            /// </summary>
            public IntPtr hWVTStateData;
            public IntPtr pwszURLReference;
            public int dwProvFlags;
            public int dwUIContext;
            /// <summary>
            /// Points to a WINTRUST_SIGNATURE_SETTINGS when a particular signature of a file with
            /// several signatures is to be checked.
            /// </summary>
            public IntPtr pSignatureSettings;
        }

        [StructLayout(LayoutKind.Sequential)]
        internal struct WINTRUST_SIGNATURE_SETTINGS
        {
            public int cbStruct;
            public int dwIndex;
            public int dwFlags;
            public int cSecondarySigs;
            public int dwVerifiedSigIndex;
            public IntPtr pCryptoPolicy;
        }

        /// <summary>
        /// Read-only view of the provider data that WinTrust owns; it is valid only while the
        /// verification state is open.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal struct CRYPT_PROVIDER_DATA
        {
            public int cbStruct;
            public IntPtr pWintrustData;
            /// <summary>
            /// By default, bool fields in a struct marshal as a 4-byte Win32 BOOL, which matches
            /// the native layout.
            /// </summary>
            public bool fOpenedFile;
            public IntPtr hWndParent;
            public IntPtr pgActionID;
            public IntPtr hProv;
            public int dwError;
            public int dwRegSecuritySettings;
            public int dwRegPolicySettings;
            public IntPtr psPfns;
            public int cdwTrustStepErrors;
            public IntPtr padwTrustStepErrors;
            public int chStores;
            public IntPtr pahStores;
            public int dwEncoding;
            public IntPtr hMsg;
            public int csSigners;
            public IntPtr pasSigners;
            public int csProvPrivData;
            public IntPtr pasProvPrivData;
            public int dwSubjectChoice;
            public IntPtr pPDSip;
            public IntPtr pszUsageOID;
            public bool fRecallWithState;
            /// <summary>
            /// A FILETIME counts 100-nanosecond intervals since 1601 UTC, split into two 32-bit
            /// halves.
            /// </summary>
            public System.Runtime.InteropServices.ComTypes.FILETIME sftSystemTime;
            public IntPtr pszCTLSignerUsageOID;
            public int dwProvFlags;
            public int dwFinalError;
            public IntPtr pRequestUsage;
            public int dwTrustPubSettings;
            public int dwUIStateFlags;
            public IntPtr pSigState;
            public IntPtr pSigSettings;
        }

        /// <summary>
        /// WTHelperGetProvSignerFromChain returns a pointer to this structure; psSigner points to
        /// the signer's CMSG_SIGNER_INFO.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal struct CRYPT_PROVIDER_SGNR
        {
            public int cbStruct;
            public System.Runtime.InteropServices.ComTypes.FILETIME sftVerifyAsOf;
            /// <summary>
            /// Number of CRYPT_PROVIDER_CERT entries in the chain; valid idxCert values for
            /// WTHelperGetProvCertFromChain run from 0 to this count minus one.
            /// </summary>
            public int csCertChain;
            public IntPtr pasCertChain;
            public int dwSignerType;
            public IntPtr psSigner;
            public int dwError;
            public int csCounterSigners;
            public IntPtr pasCounterSigners;
            public IntPtr pChainContext;
        }

        [StructLayout(LayoutKind.Sequential)]
        internal struct CRYPT_ALGORITHM_IDENTIFIER
        {
            public IntPtr pszObjId;
            public CRYPT_INTEGER_BLOB Parameters;
        }

        /// <summary>
        /// A length-prefixed byte buffer: cbData bytes starting at pbData, owned by WinTrust and
        /// not by managed code.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal struct CRYPT_INTEGER_BLOB
        {
            public int cbData;
            public IntPtr pbData;
        }

        [StructLayout(LayoutKind.Sequential)]
        internal struct CMSG_SIGNER_INFO
        {
            public int dwVersion;
            /// <summary>
            /// Issuer and SerialNumber are encoded blobs, and together they identify the signer's
            /// certificate.
            /// </summary>
            public CRYPT_INTEGER_BLOB Issuer;
            public CRYPT_INTEGER_BLOB SerialNumber;
            public CRYPT_ALGORITHM_IDENTIFIER HashAlgorithm;
            public CRYPT_ALGORITHM_IDENTIFIER HashEncryptionAlgorithm;
            public CRYPT_INTEGER_BLOB EncryptedHash;
            public IntPtr AuthAttrs;
            public IntPtr UnauthAttrs;
        }

        [StructLayout(LayoutKind.Sequential)]
        internal struct CRYPT_PROVIDER_CERT
        {
            public int cbStruct;
            /// <summary>
            /// Points to the native certificate context of this chain element.
            /// </summary>
            public IntPtr pCert;
            public bool fCommercial;
            public bool fTrustedRoot;
            public bool fSelfSigned;
            public bool fTestCert;
            public int dwRevokedReason;
            public int dwConfidence;
            public int dwError;
            public IntPtr pTrustListContext;
            public bool fTrustListSignerCert;
            public IntPtr pCtlContext;
            public int dwCtlError;
            public bool fIsCyclic;
            public IntPtr pChainElement;
        }

        /// <summary>
        /// The return value is the status itself, 0 for a trusted file, so SetLastError is not
        /// needed.
        /// </summary>
        [DllImport("wintrust.dll", ExactSpelling = true, SetLastError = false, CharSet = CharSet.Unicode)]
        internal static extern int WinVerifyTrust(IntPtr hwnd, IntPtr pgActionID, IntPtr pWVTData);

        [DllImport("wintrust.dll")]
        internal static extern IntPtr WTHelperProvDataFromStateData(IntPtr hStateData);

        /// <summary>
        /// The boolean and second index choose a countersigner of signer idxSigner; this returns a
        /// null pointer when no such entry exists.
        /// </summary>
        [DllImport("wintrust.dll")]
        internal static extern IntPtr WTHelperGetProvSignerFromChain(IntPtr pProvData, int idxSigner, bool fCounterSigner, int idxCounterSigner);

        /// <summary>
        /// Returns a null pointer when idxCert is past the end of the signer's chain.
        /// </summary>
        [DllImport("wintrust.dll")]
        internal static extern IntPtr WTHelperGetProvCertFromChain(IntPtr pSgnr, int idxCert);

        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern bool CloseHandle(IntPtr hObject);

        /// <summary>
        /// The flag is filled in through the ref argument, while the return value only reports
        /// whether the call itself succeeded.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern bool OOBEComplete(ref bool isOOBEComplete);

        /// <summary>
        /// With getPublisher set, returns whether the file's signature verifies and gives its
        /// signer's name; otherwise whether a signer matches the expected publisher.
        /// </summary>
        internal static bool ValidateSignedFile(string filePath, out string publisher, bool getPublisher = true, string expectedPublisher = "")
        {
            // With getPublisher set, expectedPublisher is ignored and the publisher comes from the
            // file's own signature.
            if (getPublisher)
            {
                return AssemblySignatureAuthentication.Instance.GetPublisher(filePath, out publisher);
            }
            // The out value is set to expectedPublisher before validation runs, so it holds that
            // value even when the check fails.
            publisher = expectedPublisher;
            return AssemblySignatureAuthentication.Instance.ValidateSignaturesFromAssembly(filePath, expectedPublisher);
        }
    }
}
