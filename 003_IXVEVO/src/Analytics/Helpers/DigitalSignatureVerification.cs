using log4net;
using System;
using System.Runtime.InteropServices;

namespace IXVEVO.Analytics.Helpers
{
    /// <summary>
    /// Authenticode check of a file through WinVerifyTrust (generic verify action, no UI, no
    /// revocation check).
    /// </summary>
    internal static class DigitalSignatureVerification
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(DigitalSignatureVerification));
        private static readonly Guid WINTRUST_ACTION_GENERIC_VERIFY_V2 = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");
        private const uint WTD_UI_NONE = 2;
        private const uint WTD_REVOKE_NONE = 0;
        private const uint WTD_CHOICE_FILE = 1;
        private const uint WTD_STATEACTION_IGNORE = 0;

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WINTRUST_FILE_INFO
        {
            public uint cbStruct;
            public string pcwszFilePath;
            public IntPtr hFile;
            public IntPtr pgKnownSubject;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WINTRUST_DATA
        {
            public uint cbStruct;
            public IntPtr pPolicyCallbackData;
            public IntPtr pSIPClientData;
            public uint dwUIChoice;
            public uint fdwRevocationChecks;
            public uint dwUnionChoice;
            public IntPtr pFile;
            public uint dwStateAction;
            public IntPtr hWVTStateData;
            public IntPtr pwszURLReference;
            public uint dwProvFlags;
            public uint dwUIContext;
            public IntPtr pSignatureSettings;
        }

        [DllImport("wintrust.dll", ExactSpelling = true, SetLastError = false)]
        private static extern int WinVerifyTrust(IntPtr hwnd, IntPtr pgActionID, IntPtr pWVTData);

        /// <summary>
        /// True only when WinVerifyTrust returns 0 (the file's signature is trusted). Any failure
        /// gives false.
        /// </summary>
        public static bool Verify(string fileName)
        {
            IntPtr pFile = IntPtr.Zero, pAction = IntPtr.Zero, pData = IntPtr.Zero;
            try
            {
                var fileInfo = new WINTRUST_FILE_INFO { cbStruct = (uint)Marshal.SizeOf<WINTRUST_FILE_INFO>(), pcwszFilePath = fileName };
                pFile = Marshal.AllocHGlobal(Marshal.SizeOf<WINTRUST_FILE_INFO>());
                Marshal.StructureToPtr(fileInfo, pFile, false);
                byte[] action = WINTRUST_ACTION_GENERIC_VERIFY_V2.ToByteArray();
                pAction = Marshal.AllocHGlobal(action.Length);
                Marshal.Copy(action, 0, pAction, action.Length);
                var data = new WINTRUST_DATA
                {
                    cbStruct = (uint)Marshal.SizeOf<WINTRUST_DATA>(),
                    dwUIChoice = WTD_UI_NONE,
                    fdwRevocationChecks = WTD_REVOKE_NONE,
                    dwUnionChoice = WTD_CHOICE_FILE,
                    pFile = pFile,
                    dwStateAction = WTD_STATEACTION_IGNORE
                };
                pData = Marshal.AllocHGlobal(Marshal.SizeOf<WINTRUST_DATA>());
                Marshal.StructureToPtr(data, pData, false);
                int status = WinVerifyTrust(IntPtr.Zero, pAction, pData);
                LOG.Info($"WinVerifyTrust '{fileName}': 0x{status:X8}");
                return status == 0;
            }
            catch (Exception ex)
            {
                LOG.Error($"{ex.GetType().Name} in WinVerifyTrust: {ex.Message}");
                return false;
            }
            finally
            {
                if (pFile != IntPtr.Zero) { Marshal.DestroyStructure<WINTRUST_FILE_INFO>(pFile); Marshal.FreeHGlobal(pFile); }
                if (pAction != IntPtr.Zero) Marshal.FreeHGlobal(pAction);
                if (pData != IntPtr.Zero) Marshal.FreeHGlobal(pData);
            }
        }
    }
}
