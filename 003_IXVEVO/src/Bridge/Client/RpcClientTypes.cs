using System.Runtime.InteropServices;

namespace Ixvevo.Bridge.Client
{
    /// <summary>
    /// Status and response text of one RPC command.
    /// </summary>
    internal struct RpcClientResult
    {
        public int Status;
        public string Message;
    }

    /// <summary>
    /// Progress text that the service sends while a command runs.
    /// </summary>
    internal delegate void RpcProgressCallback(string data);

    /// <summary>
    /// The native form of RpcProgressCallback, called back by NativeRpcClient.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
    internal delegate void CommandCallback([MarshalAs(UnmanagedType.LPWStr)] string data);
}
