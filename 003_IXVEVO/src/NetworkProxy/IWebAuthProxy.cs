using System.Security.Principal;
using IXVEVO.NetworkProxy.Utils;

namespace IXVEVO.NetworkProxy
{
    /// <summary>
    /// The identity a proxied request may impersonate: this process's, or the active session's user.
    /// </summary>
    internal interface IWebAuthProxy
    {
        uint ActiveSessionId { get; }

        WindowsIdentity CurrentWindowsIdentity { get; }

        bool GetWtsQueryToken(out uint activeSessionId, out SafeTokenHandle safeToken);
    }
}
