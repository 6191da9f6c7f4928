/*
 * Reports whether Windows sees the machine as connected to the internet, through the
 * InternetGetConnectedState function in wininet.
 */
using System;
using System.Runtime.InteropServices;
using System.Security;

namespace IXVEVO.NetworkProxy
{
    internal static class NetWorkIdentifierUtils
    {
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        [DllImport("wininet.dll", SetLastError = true)]
        private static extern bool InternetGetConnectedState(out ConnectionStates lpdwFlags, int dwReserved);

        [Flags]
        private enum ConnectionStates : int
        {
            Modem = 0x1,
            LAN = 0x2,
            Proxy = 0x4,
            RasInstalled = 0x10,
            Offline = 0x20,
            Configured = 0x40
        }

        public static bool Connected
        {
            get
            {
                ConnectionStates flags;
                // Only the returned bool is used, and the flags that describe the connection type
                // are discarded. The reserved argument must be zero.
                return InternetGetConnectedState(out flags, 0);
            }
        }
    }
}
