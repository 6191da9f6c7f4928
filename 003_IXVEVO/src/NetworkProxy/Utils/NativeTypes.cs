/*
 * Declares the token handle wrapper, enums and structures used to query Windows sessions and
 * access tokens. Their layouts and enum values must match the native definitions exactly, because
 * they are marshalled by position.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace IXVEVO.NetworkProxy.Utils
{
    // Interop types of CurrentUserUtils (wtsapi32, advapi32), as 004's UserSessionHelper declares them.

    /// <summary>
    /// A token handle closed with CloseHandle.
    /// </summary>
    internal sealed class SafeTokenHandle : SafeHandleZeroOrMinusOneIsInvalid
    {
        /// <summary>
        /// The private parameterless constructor lets the interop marshaller create the handle when
        /// a native call returns one. Passing true means this object owns the handle and closes it.
        /// </summary>
        private SafeTokenHandle() : base(true) { }

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr handle);

        /// <summary>
        /// SafeHandle calls this once, on dispose or finalization, and only for a valid handle;
        /// zero and -1 count as invalid.
        /// </summary>
        protected override bool ReleaseHandle()
        {
            return CloseHandle(handle);
        }
    }

    internal enum TokenInformationEnum
    {
        /// <summary>
        /// The native token information class starts at 1, and later members take consecutive
        /// values, so inserting or reordering a member shifts every value after it.
        /// </summary>
        TokenUser = 1,
        TokenGroups,
        TokenPrivileges,
        TokenOwner,
        TokenPrimaryGroup,
        TokenDefaultDacl,
        TokenSource,
        TokenType,
        TokenImpersonationLevel,
        TokenStatistics,
        TokenRestrictedSids,
        TokenSessionId,
        TokenGroupsAndPrivileges,
        TokenSessionReference,
        TokenSandBoxInert,
        TokenAuditPolicy,
        TokenOrigin
    }

    /// <summary>
    /// Values count from zero in native order, so WTSActive is 0; reordering would misread session
    /// states.
    /// </summary>
    internal enum WtsConnectStateClass
    {
        WTSActive,
        WTSConnected,
        WTSConnectQuery,
        WTSShadow,
        WTSDisconnected,
        WTSIdle,
        WTSListen,
        WTSReset,
        WTSDown,
        WTSInit
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct WtsSessionInfo
    {
        public uint SessionID;

        /// <summary>
        /// LPStr marshals the name as an ANSI string, which matches the ANSI form of the session
        /// info structure.
        /// </summary>
        [MarshalAs(UnmanagedType.LPStr)]
        public string pWinStationName;

        public WtsConnectStateClass State;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct SidAndAttributes
    {
        /// <summary>
        /// Points into the buffer the TokenUser was read from, so it stays valid only while that
        /// buffer is alive.
        /// </summary>
        public IntPtr Sid;
        public int Attributes;
    }

    /// <summary>
    /// Without an attribute, a C# struct already gets sequential layout, so this still matches the
    /// native TOKEN_USER.
    /// </summary>
    internal struct TokenUser
    {
        public SidAndAttributes User;
    }
}
