/*
 * Exposes whether the operating system is 64-bit.
 */
using System;

namespace IXVEVO.Utils
{
    internal static class DeviceUtils
    {
        /// <summary>
        /// This reflects the OS and not the process, so a 32-bit process on 64-bit Windows still
        /// sees true.
        /// </summary>
        public static bool Is64BitOperatingSystem => Environment.Is64BitOperatingSystem;
    }
}
