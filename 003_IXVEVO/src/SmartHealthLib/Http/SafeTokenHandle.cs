using Microsoft.Win32.SafeHandles;
using System;
using System.Runtime.InteropServices;

namespace IXVEVO.SmartHealthLib.Http
{
    /// <summary>
    /// A user token handle that is closed when disposed.
    /// </summary>
    internal sealed class SafeTokenHandle : SafeHandleZeroOrMinusOneIsInvalid
    {
        private SafeTokenHandle() : base(true) { }

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr handle);

        protected override bool ReleaseHandle()
        {
            return CloseHandle(handle);
        }
    }
}
