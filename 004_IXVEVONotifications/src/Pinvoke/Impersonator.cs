/*
 * Lets a process that runs under another account act for whoever is logged on to the active
 * console session. The constructor asks the Terminal Services API for that session's token and
 * keeps a primary duplicate of it in userToken. CreateProcessAsUser uses that token to launch a
 * program with the user's environment on the interactive desktop and blocks until the program
 * exits. Dispose releases the token. The nested Registry class needs no token: it compares the
 * active user's SID with this process's own SID to decide between HKEY_CURRENT_USER and that
 * user's hive under HKEY_USERS.
 */
using IXVEVO.Notifications.Library;
using Microsoft.Win32;
using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;

namespace Pinvoke
{
    /// <summary>
    /// These are bit flags to OR together for CreateProcessAsUser. Callers passing its environment
    /// block must include CREATE_UNICODE_ENVIRONMENT, since CreateEnvironmentBlock builds a UTF-16
    /// block.
    /// </summary>
    [Flags]
    public enum CreateProcessFlags : uint
    {
        DETACHED_PROCESS = 0x00000008,
        CREATE_UNICODE_ENVIRONMENT = 0x00000400,
        CREATE_NO_WINDOW = 0x08000000
    }

    /// <summary>
    /// Acts for the user of the active console session from a process that runs as another
    /// account, such as a service: starts programs in that user's session and opens that user's
    /// registry hive.
    /// </summary>
    public sealed class Impersonator : IDisposable
    {
        /// <summary>
        /// Requests every access right the caller is allowed on the duplicated token, rather than
        /// naming specific rights.
        /// </summary>
        private const uint MAXIMUM_ALLOWED = 0x02000000;
        private const uint INFINITE = 0xFFFFFFFF;
        /// <summary>
        /// These are the native enum values: SecurityImpersonation from
        /// SECURITY_IMPERSONATION_LEVEL, and TokenPrimary from TOKEN_TYPE. CreateProcessAsUser
        /// accepts only a primary token.
        /// </summary>
        private const int SecurityImpersonation = 2;
        private const int TokenPrimary = 1;

        /// <summary>
        /// This struct is passed by reference to native code, so its field order and widths must
        /// match STARTUPINFOW. CharSet.Unicode makes its strings marshal as UTF-16 pointers.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct STARTUPINFO
        {
            public int cb;
            public string lpReserved;
            public string lpDesktop;
            public string lpTitle;
            public int dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars, dwFillAttribute, dwFlags;
            public short wShowWindow, cbReserved2;
            public IntPtr lpReserved2, hStdInput, hStdOutput, hStdError;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct PROCESS_INFORMATION
        {
            public IntPtr hProcess;
            public IntPtr hThread;
            public int dwProcessId;
            public int dwThreadId;
        }

        [DllImport("wtsapi32.dll", SetLastError = true)]
        private static extern bool WTSQueryUserToken(uint sessionId, out IntPtr token);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool DuplicateTokenEx(IntPtr hExistingToken, uint dwDesiredAccess, IntPtr lpTokenAttributes,
            int impersonationLevel, int tokenType, out IntPtr phNewToken);

        [DllImport("userenv.dll", SetLastError = true)]
        private static extern bool CreateEnvironmentBlock(out IntPtr lpEnvironment, IntPtr hToken, bool bInherit);

        [DllImport("userenv.dll", SetLastError = true)]
        private static extern bool DestroyEnvironmentBlock(IntPtr lpEnvironment);

        [DllImport("advapi32.dll", EntryPoint = "CreateProcessAsUserW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool CreateProcessAsUserW(IntPtr hToken, string lpApplicationName, string lpCommandLine,
            IntPtr lpProcessAttributes, IntPtr lpThreadAttributes, bool bInheritHandles, uint dwCreationFlags,
            IntPtr lpEnvironment, string lpCurrentDirectory, ref STARTUPINFO lpStartupInfo, out PROCESS_INFORMATION lpProcessInformation);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern uint WaitForSingleObject(IntPtr hHandle, uint dwMilliseconds);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetExitCodeProcess(IntPtr hProcess, out uint lpExitCode);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr hObject);

        /// <summary>
        /// Owned by this instance from construction until Dispose, which closes it and resets the
        /// field to zero.
        /// </summary>
        private IntPtr userToken = IntPtr.Zero;

        /// <summary>
        /// Takes a primary token of the user logged on to the active session. Needs LocalSystem.
        /// </summary>
        public Impersonator()
        {
            // WTSQueryUserToken fails when no user is logged on to that session, or when the
            // caller lacks the Act as part of the operating system privilege. That is why
            // LocalSystem is needed.
            if (!WTSQueryUserToken(new UserSessionHelper().GetActiveSessionId(), out IntPtr sessionToken))
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }
            try
            {
                if (!DuplicateTokenEx(sessionToken, MAXIMUM_ALLOWED, IntPtr.Zero, SecurityImpersonation, TokenPrimary, out userToken))
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                }
            }
            finally
            {
                // The session token is closed whether or not duplication succeeded; only the
                // duplicate outlives the constructor.
                CloseHandle(sessionToken);
            }
        }

        /// <summary>
        /// Starts the app as the user, in the user's session and environment, waits for it to
        /// end and returns its exit code.
        /// </summary>
        public uint CreateProcessAsUser(string appPath, string args, uint creationFlags)
        {
            // bInherit is false, so the block holds the user's own variables, such as the profile
            // paths, and none of this service process's.
            if (!CreateEnvironmentBlock(out IntPtr environment, userToken, false))
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }
            try
            {
                // The interactive window station and its default desktop; without this, any window
                // the program opens would not be visible to the logged-on user.
                STARTUPINFO startupInfo = new() { lpDesktop = @"winsta0\default" };
                startupInfo.cb = Marshal.SizeOf(startupInfo);
                // appPath is quoted so that a path with spaces stays a single argument, and args
                // is appended as given. For example, appPath C:\My App\a.exe with args -q gives
                // "C:\My App\a.exe" -q.
                string commandLine = "\"" + appPath + "\" " + args;
                if (!CreateProcessAsUserW(userToken, appPath, commandLine, IntPtr.Zero, IntPtr.Zero, false, creationFlags,
                    environment, Path.GetDirectoryName(appPath), ref startupInfo, out PROCESS_INFORMATION processInfo))
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                }
                try
                {
                    // Blocks the calling thread with no timeout until the child process ends.
                    WaitForSingleObject(processInfo.hProcess, INFINITE);
                    GetExitCodeProcess(processInfo.hProcess, out uint exitCode);
                    return exitCode;
                }
                finally
                {
                    // Both handles returned in PROCESS_INFORMATION belong to the caller and are
                    // closed here even if waiting throws.
                    CloseHandle(processInfo.hThread);
                    CloseHandle(processInfo.hProcess);
                }
            }
            finally
            {
                DestroyEnvironmentBlock(environment);
            }
        }

        public void Dispose()
        {
            // The zero check makes a second Dispose call do nothing.
            if (userToken != IntPtr.Zero)
            {
                CloseHandle(userToken);
                userToken = IntPtr.Zero;
            }
        }

        /// <summary>
        /// The registry of the user logged on to the active session.
        /// </summary>
        public static class Registry
        {
            private const uint TOKEN_QUERY = 0x0008;

            /// <summary>
            /// GetCurrentProcess returns a pseudo-handle that needs no closing; TOKEN_QUERY is
            /// enough to read the token's user SID.
            /// </summary>
            [DllImport("kernel32.dll")]
            private static extern IntPtr GetCurrentProcess();

            [DllImport("advapi32.dll", SetLastError = true)]
            private static extern bool OpenProcessToken(IntPtr processHandle, uint desiredAccess, out IntPtr tokenHandle);

            /// <summary>
            /// A key of the user's hive that is closed with this object.
            /// </summary>
            public sealed class ImpersonatedRegistryKey : IDisposable
            {
                public RegistryKey RegistryKey { get; }

                internal ImpersonatedRegistryKey(RegistryKey registryKey)
                {
                    RegistryKey = registryKey;
                }

                /// <summary>
                /// The caller disposes this object to close the key; RegistryKey must not be used
                /// afterwards.
                /// </summary>
                public void Dispose()
                {
                    RegistryKey.Close();
                }
            }

            /// <summary>
            /// Opens HKEY_CURRENT_USER of the active session's user: this process's own hive when
            /// it runs as that user, else the user's loaded hive under HKEY_USERS.
            /// </summary>
            public static ImpersonatedRegistryKey OpenCurrentUser(bool writable)
            {
                UserSessionHelper userSessionHelper = new();
                string userSid = userSessionHelper.GetSid();
                if (string.IsNullOrEmpty(userSid))
                {
                    throw new InvalidOperationException("No user is logged on to the active session.");
                }

                if (!OpenProcessToken(GetCurrentProcess(), TOKEN_QUERY, out IntPtr processToken))
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                }
                string processSid;
                try
                {
                    processSid = userSessionHelper.GetSid(processToken);
                }
                finally
                {
                    CloseHandle(processToken);
                }

                // Equal SIDs mean this process runs as the active user, so its own
                // HKEY_CURRENT_USER is that user's. Otherwise the hive is the HKEY_USERS subkey
                // named by the user's SID. For example, a service running as LocalSystem has
                // S-1-5-18, which differs from the user's SID.
                RegistryKey hive = string.Equals(userSid, processSid, StringComparison.OrdinalIgnoreCase)
                    ? RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Default)
                    : Microsoft.Win32.Registry.Users.OpenSubKey(userSid, writable);
                // OpenSubKey gives null when HKEY_USERS has no key under that SID, which happens
                // when the user's profile hive is not loaded.
                if (hive == null)
                {
                    throw new InvalidOperationException("The registry hive of user " + userSid + " is not loaded.");
                }
                return new ImpersonatedRegistryKey(hive);
            }
        }
    }
}
