/*
 * Declares the NativeRpcClient entry points that RpcClient uses to open and close a connection,
 * run a command and free memory the library returns. All of them use the Cdecl convention and
 * UTF-16 strings, and ExactSpelling makes the runtime look up each name exactly as written.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace Ixvevo.Bridge.Client
{
    internal class NativeMethods
    {
        /// <summary>
        /// serverInfo is a caller buffer of serverInfoSize characters. The two IntPtr arguments
        /// point at pointer-sized slots the caller allocates for the library to fill.
        /// </summary>
        [DllImport("NativeRpcClient", ExactSpelling = true, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        internal static extern int OpenRpcConnection(
            [MarshalAs(UnmanagedType.LPWStr)] string endpoint,
            [MarshalAs(UnmanagedType.LPWStr)] string clientId,
            int serverInfoSize,
            [MarshalAs(UnmanagedType.LPWStr)] StringBuilder serverInfo,
            [Out] IntPtr handleBinding,
            [Out] IntPtr contextHandle);

        [DllImport("NativeRpcClient", ExactSpelling = true, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        internal static extern int CloseRpcConnection(
            [In, Out] IntPtr handleBinding,
            [In, Out] IntPtr contextHandle);

        /// <summary>
        /// cb may be null. result points at a slot that receives the address of the response
        /// string, which must be released with RpcUserFreeMem.
        /// </summary>
        [DllImport("NativeRpcClient", ExactSpelling = true, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        internal static extern int RpcExecuteCommand(
            IntPtr contextHandle,
            [MarshalAs(UnmanagedType.LPWStr)] string serviceProvider,
            uint command,
            [MarshalAs(UnmanagedType.LPWStr)] string message,
            [MarshalAs(UnmanagedType.FunctionPtr)] CommandCallback cb,
            [Out] IntPtr result);

        [DllImport("NativeRpcClient", ExactSpelling = true, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        internal static extern void RpcUserFreeMem(IntPtr ptr);

        [DllImport("NativeRpcClient", ExactSpelling = true, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        internal static extern void RpcUserAllocMem(UInt32 size);

    }
}
