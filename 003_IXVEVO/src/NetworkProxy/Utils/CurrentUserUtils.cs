/*
 * Finds the security identifier, as text, of the user signed in to the active session, even when
 * the calling process runs in another session. UserSid uses UserSidForWin32App, which first asks
 * GetActiveSessionId for the session. GetActiveSessionId enumerates sessions and takes the first
 * one in the active state, and falls back to the console session when enumeration fails.
 * UserSidForWin32App then gets that session's user token, reads its TokenUser data with a size
 * query followed by a filled call, and converts the SID into a string. Failures end in an empty
 * string, and the unmanaged buffers and the token handle are released along the way.
 */
using System;
using System.Runtime.ConstrainedExecution;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Principal;

namespace IXVEVO.NetworkProxy.Utils
{
    internal static class CurrentUserUtils
    {
        private static readonly log4net.ILog Log = LogHelper.GetLogger(typeof(CurrentUserUtils));

        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        [DllImport("kernel32.dll")]
        internal static extern IntPtr LocalFree(IntPtr hMem);

        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern bool CloseHandle(IntPtr hObject);

        /// <summary>
        /// Because the import is Ansi, the string that comes back is read with PtrToStringAnsi.
        /// </summary>
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        [DllImport("advapi32", CharSet = CharSet.Ansi, SetLastError = true)]
        internal static extern bool ConvertSidToStringSid(IntPtr pSID, out IntPtr ptrSid);

        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        [DllImport("wtsapi32.dll", SetLastError = true)]
        internal static extern bool WTSQueryUserToken(uint sessionId, out IntPtr Token);

        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        [DllImport("wtsapi32.dll", SetLastError = true)]
        internal static extern bool WTSQueryUserToken(uint sessionId, out SafeTokenHandle Token);


        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        [DllImport("advapi32.dll", SetLastError = true)]
        internal static extern bool GetTokenInformation(IntPtr TokenHandle, TokenInformationEnum TokenInformationClass, IntPtr TokenInformation, int TokenInformationLength, out int ReturnLength);

        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        [DllImport("wtsapi32.dll")]
        internal static extern int WTSEnumerateSessions(
            IntPtr hServer,
            [MarshalAs(UnmanagedType.U4)] int Reserved,
            [MarshalAs(UnmanagedType.U4)] int Version,
            ref IntPtr ppSessionInfo,
            [MarshalAs(UnmanagedType.U4)] ref int pCount);

        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        [DllImport("kernel32.dll")]
        internal static extern uint WTSGetActiveConsoleSessionId();

        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        [DllImport("wtsapi32.dll")]
        internal static extern void WTSFreeMemory(IntPtr pMemory);


        public static string UserSid()
        {
            return UserSidForWin32App();
        }

        public static uint GetActiveSessionId()
        {
            uint activeSessionId = 0;

            IntPtr ppSessionInfo = IntPtr.Zero;
            IntPtr hServer = IntPtr.Zero;
            int Count = 0;
            IntPtr current = IntPtr.Zero;
            try
            {
                // A zero server handle means the local server, and the version must be 1. On
                // success the call returns nonzero and puts Count records into a single buffer,
                // which WTSFreeMemory releases in the finally block.
                int ret = WTSEnumerateSessions(hServer, 0, 1, ref ppSessionInfo, ref Count);
                if (0 != ret)
                {
                    current = ppSessionInfo;
                    var dataSize = Marshal.SizeOf(typeof(WtsSessionInfo));

                    //find the first active session.
                    for (int i = 0; i < Count; i++)
                    {
                        var si = (WtsSessionInfo)Marshal.PtrToStructure(current, typeof(WtsSessionInfo));
                        // The records lie next to each other in memory, so the pointer moves one
                        // record size per step; with three sessions, the reads start at offsets 0,
                        // dataSize and 2*dataSize.
                        current += dataSize;
                        if (WtsConnectStateClass.WTSActive == si.State)
                        {
                            activeSessionId = si.SessionID;
                            // Returning inside the try block still runs the finally block, so the
                            // session buffer is freed on this path as well.
                            return activeSessionId;
                        }
                    }



                }
                else
                {
                    // When enumeration fails, the console session is used instead. Windows reports
                    // 0xFFFFFFFF here when no session is attached to the physical console.
                    activeSessionId = WTSGetActiveConsoleSessionId();
                    return activeSessionId;

                }
            }
            catch (Exception exc)
            {
                string errStr = "Failed with exception" + exc.Message;
                Log.Error(errStr + ", " + exc.Message);
            }
            finally
            {
                if (ppSessionInfo != IntPtr.Zero)
                {
                    WTSFreeMemory(ppSessionInfo);
                }
            }
            // This is reached when no session is active or an exception was logged, and it returns
            // 0.
            return activeSessionId;
        }

        private static string UserSidForUwpApp()
        {
            return WindowsIdentity.GetCurrent().User.Value;
        }

        private static string UserSidForWin32App()
        {
            int TokenInfLength = 0;
            string readUserSid = string.Empty;
            uint sessionId = GetActiveSessionId();

            bool ResultToken;
            IntPtr pUserToken;
            ResultToken = CurrentUserUtils.WTSQueryUserToken(sessionId, out pUserToken);
            if (ResultToken)
            {
                // This first call passes no buffer and a zero length, so it is expected to fail.
                // It is made only so that TokenInfLength receives the required size, and its
                // result is ignored.
                bool ResultToken2 = CurrentUserUtils.GetTokenInformation(
                    pUserToken,
                    TokenInformationEnum.TokenUser,
                    IntPtr.Zero,
                    TokenInfLength,
                    out TokenInfLength);


                // A size of zero means the query gave nothing to allocate, so the method skips to
                // the cleanup at the end.
                if (TokenInfLength > 0)
                {
                    try
                    {
                        // AllocHGlobal throws OutOfMemoryException instead of returning zero when
                        // it fails, which is why that exception is caught below.
                        IntPtr InformationPtr = Marshal.AllocHGlobal(TokenInfLength);

                        if (InformationPtr != IntPtr.Zero)
                        {
                            ResultToken2 = CurrentUserUtils.GetTokenInformation(
                                pUserToken,
                                TokenInformationEnum.TokenUser,
                                InformationPtr,
                                TokenInfLength,
                                out TokenInfLength);
                            if (ResultToken2)
                            {
                                // The SID pointer inside TOKEN_USER points into this same buffer,
                                // so the conversion below has to run before the buffer is freed.
                                TokenUser TokenUserInformation = (TokenUser)Marshal.PtrToStructure(InformationPtr, typeof(TokenUser));

                                IntPtr pstr = IntPtr.Zero;

                                bool sidSuccess = CurrentUserUtils.ConvertSidToStringSid(TokenUserInformation.User.Sid, out pstr);

                                readUserSid = Marshal.PtrToStringAnsi(pstr);

                                // ConvertSidToStringSid allocates the string with LocalAlloc, so
                                // it is released with LocalFree once it has been copied into a
                                // managed string.
                                CurrentUserUtils.LocalFree(pstr);


                            }
                            if (InformationPtr != IntPtr.Zero)
                            {
                                Marshal.FreeHGlobal(InformationPtr);

                                InformationPtr = IntPtr.Zero;
                            }

                            // The token is closed here for the path where the buffer was
                            // allocated. The other paths close it in the check before the final
                            // return.
                            CurrentUserUtils.CloseHandle(pUserToken);
                            return readUserSid;
                        }
                    }
                    catch (OutOfMemoryException outOfMemExc)
                    {
                        string errStr = "Failed obtaining proxyInfo : " + outOfMemExc.Message;
                        Log.Error(errStr);
                    }


                }

            }

            if (ResultToken) CurrentUserUtils.CloseHandle(pUserToken);
            // An empty string means the token could not be obtained, the size query returned
            // nothing, or the allocation failed.
            return string.Empty;

        }
    }
}
