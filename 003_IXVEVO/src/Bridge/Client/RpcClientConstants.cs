using IXVEVO.Hsa.Helpers;

namespace Ixvevo.Bridge.Client
{
    /// <summary>
    /// Name of the top-level JSON property that holds a command's payload.
    /// </summary>
    class RpcClientConstants
    {
        //Result message json names

        public const string ResultJsonName = "result"; 
    }
}
