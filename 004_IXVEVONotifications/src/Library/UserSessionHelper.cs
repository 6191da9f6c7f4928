/*
 * Identifies the interactive Windows user through P/Invoke into the Terminal Services and security
 * APIs, and opens writable registry subkeys. GetLoggedOnUser reads the user name of the physical
 * console session. GetSid() instead asks GetActiveSessionId for the first active session, gets
 * that session's user token and passes it to GetSid(IntPtr), which turns the token's user SID into
 * its string form. Each unmanaged result is released by its matching call: WTSFreeMemory for WTS
 * buffers, FreeHGlobal for the token buffer, LocalFree for the SID string and CloseHandle for the
 * token.
 */
using log4net;
using Microsoft.Win32;
using System;
using System.Runtime.InteropServices;


namespace IXVEVO.Notifications.Library
{
    internal class UserSessionHelper
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(UserSessionHelper));

        [DllImport("kernel32.dll")]
        private static extern uint WTSGetActiveConsoleSessionId();


        /// <summary>
        /// A zero server handle makes the WTS calls act on the local machine.
        /// </summary>
        private static readonly IntPtr WTS_CURRENT_SERVER_HANDLE = IntPtr.Zero;

        /// <summary>
        /// The numeric values are passed straight to the native call, so they must equal the native
        /// WTS_INFO_CLASS ordinals.
        /// </summary>
        private enum WTS_INFO_CLASS
        {
            WTSUserName = 5,
            WTSDomainName = 7
        }

        [DllImport("Wtsapi32.dll", SetLastError = true)]
        private static extern bool WTSQuerySessionInformation(IntPtr hServer,
            uint sessionId, WTS_INFO_CLASS wtsInfoClass, out IntPtr ppBuffer, out uint pBytesReturned);

        [DllImport("Wtsapi32.dll")]
        private static extern void WTSFreeMemory(IntPtr memory);


        [DllImport("wtsapi32.dll", SetLastError = true)]
        private static extern bool WTSQueryUserToken(uint sessionId, out IntPtr Token);


        /// <summary>
        /// Sequential layout lets PtrToStructure read the native SID pointer followed by the
        /// attribute flags.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal struct SID_AND_ATTRIBUTES
        {
            public IntPtr Sid;
            public int Attributes;
        }

        /// <summary>
        /// C# structs default to sequential layout, so the buffer's first bytes are read as the
        /// SID_AND_ATTRIBUTES entry.
        /// </summary>
        internal struct TOKEN_USER
        {
            public SID_AND_ATTRIBUTES User;
        }

        /// <summary>
        /// The values count up from TokenUser = 1, so the order must not change:
        /// GetTokenInformation receives the integer.
        /// </summary>
        private enum TOKEN_INFORMATION_CLASS
        {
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

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool GetTokenInformation(
          IntPtr TokenHandle,
          TOKEN_INFORMATION_CLASS TokenInformationClass,
          IntPtr TokenInformation,
          int TokenInformationLength,
          out int ReturnLength
          );

        [DllImport("advapi32", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern bool ConvertSidToStringSid(IntPtr pSID, out IntPtr ptrSid);

        [DllImport("kernel32.dll")]
        private static extern IntPtr LocalFree(IntPtr hMem);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr hObject);


        /// <summary>
        /// Returns null when no session is attached to the console, when the query fails or when
        /// the name is empty. It reads the console session, which can differ from the session that
        /// GetSid picks.
        /// </summary>
        internal string GetLoggedOnUser()
        {
            var sessionId = WTSGetActiveConsoleSessionId();
            if (sessionId == 0xFFFFFFFF)
            {
                return null;
            }

            IntPtr buffer;
            uint strLen;
            if (WTSQuerySessionInformation(WTS_CURRENT_SERVER_HANDLE, sessionId, WTS_INFO_CLASS.WTSUserName,
                out buffer, out strLen))
            {
                // The import has no CharSet, so the ANSI form of the call is used and the buffer
                // is read as ANSI. It is freed right after it is copied into a managed string.
                string sessionUsername = Marshal.PtrToStringAnsi(buffer);
                WTSFreeMemory(buffer);
                // The byte count includes the terminator, so a value of 1 means an empty name.
                if (strLen > 1 && !string.IsNullOrEmpty(sessionUsername))
                {
                    return sessionUsername;
                }
            }

            return null;
        }

        /// <summary>
        /// Returns an empty string when no token can be obtained. The finally block closes the
        /// token even when the inner lookup throws.
        /// </summary>
        internal string GetSid()
        {
            IntPtr hToken = IntPtr.Zero;

            bool bResult = WTSQueryUserToken(GetActiveSessionId(), out hToken);
            if (bResult)
            {
                try
                {
                    return GetSid(hToken);
                }
                finally
                {
                    CloseHandle(hToken);
                }
            }
            else
            {
                LOG.Warn($"GetSid() bRET = {bResult}");
            }

            return string.Empty;
        }

        /// <summary>
        /// Returns the string SID of the token's user, or an empty string when it cannot be read.
        /// </summary>
        internal string GetSid(IntPtr hToken)
        {
            IntPtr pOTU = IntPtr.Zero;
            int iRetLength = 0;
            bool bRet = false;
            string sSid = "";

            {
                // With a null buffer and zero length, this call only reports the size it needs in
                // iRetLength. Its false result is expected here.
                bRet = GetTokenInformation(hToken, TOKEN_INFORMATION_CLASS.TokenUser, IntPtr.Zero, iRetLength, out iRetLength);

                // A size of 0 means the token could not be queried, and the method falls through
                // to an empty string.
                if (iRetLength > 0)
                {
                    try
                    {
                        pOTU = Marshal.AllocHGlobal(iRetLength);
                        if (pOTU != IntPtr.Zero)
                        {
                            bRet = GetTokenInformation(hToken, TOKEN_INFORMATION_CLASS.TokenUser, pOTU, iRetLength, out iRetLength);
                            LOG.Error($"GetSid() result = {bRet}, {iRetLength}");
                            if (bRet)
                            {
                                var user = (TOKEN_USER)Marshal.PtrToStructure(pOTU, typeof(TOKEN_USER));
                                IntPtr ptrSid = IntPtr.Zero;
                                // Converts the binary SID into its textual S-1-... form in memory
                                // that LocalFree must release. The string is copied first and then
                                // freed.
                                ConvertSidToStringSid(user.User.Sid, out ptrSid);
                                // This matches the CharSet.Auto import, so both use the platform's
                                // default character width.
                                sSid = Marshal.PtrToStringAuto(ptrSid);
                                LocalFree(ptrSid);
                            }
                            if (pOTU != IntPtr.Zero)
                            {
                                Marshal.FreeHGlobal(pOTU);
                                pOTU = IntPtr.Zero;
                            }
                            // Stays an empty string when the second query fails.
                            return sSid;
                        }
                    }
                    catch (OutOfMemoryException ex)
                    {
                        string message = "Failed obtaining SID. " + ex.Message;
                        LOG.Error(message);
                        return string.Empty;
                    }
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// WTSActive is 0. The order must match the native enum because State is read straight from
        /// native memory.
        /// </summary>
        private enum WTS_CONNECTSTATE_CLASS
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


        [DllImport("wtsapi32.dll")]
        private static extern int WTSEnumerateSessions(
            IntPtr hServer,
            [MarshalAs(UnmanagedType.U4)] int Reserved,
            [MarshalAs(UnmanagedType.U4)] int Version,
            ref IntPtr ppSessionInfo,
            [MarshalAs(UnmanagedType.U4)] ref int pCount);

        /// <summary>
        /// Mirrors the ANSI session record. LPStr copies the station name into a managed string
        /// during PtrToStructure.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct WTS_SESSION_INFO
        {
            public uint SessionID;

            [MarshalAs(UnmanagedType.LPStr)]
            public string pWinStationName;

            public WTS_CONNECTSTATE_CLASS State;
        }

        /// <summary>
        /// Returns the ID of the first enumerated session whose state is WTSActive. For example,
        /// with session 0 disconnected and session 1 active, it returns 1. If enumeration fails, it
        /// falls back to the console session ID.
        /// </summary>
        internal uint GetActiveSessionId()
        {
            uint sessionID = 0;
            var pointerToSessionInfoPointer = IntPtr.Zero; // pointer to pointer to WTS_SESSION_INFO array
            var serverHandle = IntPtr.Zero;                 // open your own server, or IntPtr.Zero for current
            int sessionInfoSize = 0;
            System.IntPtr sessionInfo = System.IntPtr.Zero;
            try
            {
                // Get the array with all the active & disconnected Remote Desktop sessions
                if (WTSEnumerateSessions(serverHandle,
                                        0,
                                        1,
                                        ref pointerToSessionInfoPointer,
                                        ref sessionInfoSize) != 0)
                {
                    // the pointer returned will point at an array of this struct
                    sessionInfo = pointerToSessionInfoPointer;
                    // This is the stride between array elements, including padding. On 64-bit it
                    // is 4 + 4 padding + 8 + 4 + 4 padding = 24 bytes, and on 32-bit it is 12.
                    int dataSize = Marshal.SizeOf(typeof(WTS_SESSION_INFO));

                    for (int i = 0; i < sessionInfoSize; i++)
                    {
                        var sd = (WTS_SESSION_INFO)Marshal.PtrToStructure(sessionInfo, typeof(WTS_SESSION_INFO));

                        // move the array position pointer on to the next element
                        sessionInfo += dataSize;
                        if (sd.State == WTS_CONNECTSTATE_CLASS.WTSActive)
                        {
                            sessionID = sd.SessionID;
                            LOG.Info($" active SessionId = {sessionID}");
                            // Returning from inside try still runs the finally block, so the array
                            // is freed.
                            return sessionID;
                        }
                    }

                }
                else
                {
                    // get the current session
                    sessionID = WTSGetActiveConsoleSessionId();
                    // This may return 0xFFFFFFFF when no session is attached. The pointer is still
                    // zero, so finally frees nothing.
                    return sessionID;
                }

            }
            catch (Exception ex)
            {
                string message = "Failed with exception" + ex.Message;
                LOG.Error(message);
                // sessionID is only assigned just before a return, so this always yields 0.
                return sessionID;

            }
            finally
            {
                // always ensure you call this or you'll create a leak!
                if (pointerToSessionInfoPointer != IntPtr.Zero)
                {
                    WTSFreeMemory(pointerToSessionInfoPointer);
                }
            }
            // Reached when no session is active, and returns 0.
            return sessionID;
        }

        /// <summary>
        /// Returns null when the subkey does not exist. If OpenSubKey throws, ret still holds the
        /// base key, so the caller receives the hive root. The caller owns the returned key and
        /// must dispose it.
        /// </summary>
        internal RegistryKey OpenRegistry(RegistryHive registryHive, RegistryView registryView, string name)
        {
            RegistryKey ret = null;
            try
            {
                ret = RegistryKey.OpenBaseKey(registryHive, registryView);
                ret = ret.OpenSubKey(name, true);
            }
            catch
            {

            }
            return ret;
        }
    }
}
