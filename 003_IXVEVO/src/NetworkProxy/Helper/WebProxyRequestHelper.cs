namespace IXVEVO.NetworkProxy.Helper
{
    using log4net;
    using System;
    using System.Net;

    /// <summary>
    /// Swaps the process-wide WebRequest.DefaultWebProxy for one built from the endpoint, and
    /// restores the previous proxy on Dispose.
    /// </summary>
    internal sealed class WebProxyRequestHelper : IDisposable
    {
        private static readonly ILog Log;

        internal IWebProxy PrevProxy { get; private set;}
        internal IWebProxy CurrentProxy { get; private set; }

        static WebProxyRequestHelper()
        {
            Log = LogHelper.GetLogger(typeof(WebProxyRequestHelper));
        }

        internal WebProxyRequestHelper(IWebAuthProxy authProxyHelper, string endpoint) : this(authProxyHelper, endpoint, false) { }
        private readonly IWebAuthProxy _authProxy;
        private readonly bool _byPassAuth;
        private readonly string _endpoint = string.Empty;
        private System.Security.Principal.WindowsImpersonationContext _impersonation;

        /// <summary>
        /// When byPassAuth is true, the new proxy is given the current thread's default
        /// credentials, so which identity they belong to depends on the impersonation in effect.
        /// </summary>
        internal WebProxyRequestHelper(IWebAuthProxy authProxyHelper, string endpoint, bool byPassAuth)
        {
            this._authProxy = authProxyHelper;
            this._endpoint = endpoint;
            this._byPassAuth = byPassAuth;
        }

        /// <summary>
        /// Builds the proxy under the signed-in user's identity. When running as SYSTEM it
        /// impersonates the active session's token until Dispose, so default credentials resolve
        /// to that user when the request is sent. Throws if the token cannot be obtained.
        /// </summary>
        internal void WithUserImpersonation()
        {
            string currentUser = GetCurrentLoggedinName();
            Log.Info("Before User-Impersonation User Name : " + currentUser);
            Log.Info($"Before User-Impersonation User Session Id : {_authProxy.ActiveSessionId}");

            // Module is running in user space
            if (!_authProxy.CurrentWindowsIdentity.IsSystem)
            {
                Log.Info("Application is running in user space, no User-Impersonation required.!!!");
                // User Impersonation not required for User-Auth-Svc
                CreateWebProxyInstance(_byPassAuth);
                return;
            }

            // Module is running as a system service
            bool isWtsQueryTokenSuccess = _authProxy.GetWtsQueryToken(out uint wtsSessionId, out IXVEVO.NetworkProxy.Utils.SafeTokenHandle wtsUserToken);
            if (!isWtsQueryTokenSuccess) throw new Exception($"Unable to get 'WtsQueryToken' for current user.");

            Log.Info("Able to fetch WtsQueryToken");
            Log.Info($"Active Session Id : {wtsSessionId}");
            // The token handle must outlive the WindowsIdentity built from it, so the using blocks
            // are nested in this order.
            using (wtsUserToken)
            {
                Log.Info($"Value of Windows NT token: {wtsUserToken.DangerousGetHandle()}");
                // Use the token handle returned by WtsQueryUserToken to create a new identity.
                using (System.Security.Principal.WindowsIdentity tempWindowsIdentity = new System.Security.Principal.WindowsIdentity(wtsUserToken.DangerousGetHandle()))
                {
                    // Impersonation is reverted by Dispose, not when this block exits: default
                    // credentials are resolved when the request is sent, which must run as the user.
                    _impersonation = tempWindowsIdentity.Impersonate();
                    // User Impersonation in effect
                    CreateWebProxyInstance(_byPassAuth);
                    Log.Info("After User-Impersonation: " + currentUser);
                }
            }
        }

        /// <summary>
        /// Builds the proxy as the machine account. This is only possible when the process already
        /// runs as SYSTEM; from user space it throws rather than silently using the user's
        /// identity.
        /// </summary>
        internal void WithComputerImpersonation()
        {
            // Module is running as a System-Auth-Svc
            if (_authProxy.CurrentWindowsIdentity.IsSystem)
            {
                Log.Info("Application is running in System space, no Computer-Impersonation required.!!!");
                // Computer Impersonation not required for System-Auth-Svc
                CreateWebProxyInstance(_byPassAuth);
                return;
            }

            throw new NotSupportedException("Computer-Impersonation is not supported for application running in user space.");
        }

        internal void WithoutComputerImpersonation()
        {
            CreateWebProxyInstance(_byPassAuth);
        }

        /// <summary>
        /// Ends any user impersonation and restores whatever proxy was global before the last
        /// CreateWebProxyInstance call. If no proxy was created, PrevProxy is null and the global
        /// proxy is set to null.
        /// </summary>
        public void Dispose()
        {
            _impersonation?.Undo();
            WebRequest.DefaultWebProxy = PrevProxy;
        }

        #region Private Methods

        /// <summary>
        /// Each call overwrites PrevProxy with the current global proxy. Calling this twice before
        /// Dispose loses the original proxy.
        /// </summary>
        private void CreateWebProxyInstance(bool bypassAuth)
        {
            IWebProxy webProxyRequest = null;
            webProxyRequest = new WebProxy(_endpoint);

            // Save the old WebProxy with Credential instance.
            PrevProxy = WebRequest.DefaultWebProxy;

            // The return value is discarded; the call has no effect on the configured proxy.
            webProxyRequest.IsBypassed(((WebProxy)webProxyRequest).Address);
            Log.Info($"BypassAuth status :: {bypassAuth}");
            if (bypassAuth)
            {
                webProxyRequest.Credentials = CredentialCache.DefaultCredentials;
                Log.Info($"Using Default Credentials..");
            }

            // Sets the global HTTP proxy
            WebRequest.DefaultWebProxy = webProxyRequest;
            CurrentProxy = webProxyRequest;
        }

        private string GetCurrentLoggedinName()
        {
            return _authProxy?.CurrentWindowsIdentity?.Name ?? string.Empty;
        }

        #endregion 
    }
}
