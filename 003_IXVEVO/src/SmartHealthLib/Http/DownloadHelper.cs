/*
 * Downloads a resource over HTTP by trying proxy addresses and then a direct request, and returns
 * either the body stream or the raw response. DownloadFile calls GetRemoteContent, and if that
 * yields null it retries once through DownloadFileAsIPv4, which bypasses the cache and binds the
 * local endpoint to IPv4. GetRemoteContent and HttpWebRequesthandler follow the same order for
 * each address from Proxy.GetAllProxyURLList: first an unauthenticated request, then, when the
 * proxy asks for authentication, a retry as the active session's user and then as the process
 * itself, each only if enabled. The proxy entries pass through an MRUAction backed by an
 * MRUXmlFileStore whose path depends on the caller's identity, and results leave its callback
 * through captured local variables.
 */
using IXVEVO.SmartHealthLib.Enums;
using IXVEVO.SmartHealthLib.Http;
using IXVEVO.SmartHealthLib.Utils;
using IXVEVO.NetworkProxy.Utils;
using System;
using System.IO;
using System.Net;
using System.Security.Principal;
using System.Runtime.InteropServices;
using System.Collections.Generic;

namespace IXVEVO.SmartHealthLib.Http
{
    internal class DownloadHelper
    {
        /// <summary>
        /// Imports the Windows call that returns the primary token of the user in a given session.
        /// SetLastError lets Marshal.GetLastWin32Error report why the call failed, and the
        /// search-path attribute limits where the DLL is loaded from to System32. The call succeeds
        /// only for a process holding the TCB privilege, as a LocalSystem service does.
        /// </summary>
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        [DllImport("wtsapi32.dll", SetLastError = true)]
        public static extern bool WTSQueryUserToken(
        uint sessionId,
        out SafeTokenHandle Token);

        private static readonly log4net.ILog LOG = log4net.LogManager.GetLogger(typeof(DownloadHelper));
        /// <summary>
        /// This is the machine-wide application data folder, such as C:\ProgramData on a default
        /// Windows install; the relative folder below is appended to it.
        /// </summary>
        private static string _ProgramDataPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        /// <summary>
        /// The value begins with a backslash, so MRUFolderPath joins it by plain concatenation.
        /// Path.Combine would treat this rooted value as absolute and drop the ProgramData part.
        /// </summary>
        private static string _MRUFolderPath = @"\IXVEVO\SmartHealth\MRU";
        /// <summary>
        /// The path is rebuilt on every read, and the folder is created whenever FileManager
        /// reports it missing, so callers can place store files in it without checking first.
        /// </summary>
        public static string MRUFolderPath
        {
            get
            {
                // For example, with ProgramData at C:\ProgramData this yields C:\ProgramData
                // followed by the relative folder. String.Format gets no arguments here, so it
                // passes the concatenated text through.
                string mruFolderPath = String.Format(_ProgramDataPath + _MRUFolderPath);
                if (!FileManager.DirectoryExist(mruFolderPath))
                {
                    FileManager.CreateDirectory(mruFolderPath);
                }
                return mruFolderPath;
            }
        }

        /// <summary>
        /// This is the public entry point; callerMRUIdentity names the store file under
        /// MRUFolderPath that GetRemoteContent uses for its proxy entries. The method never returns
        /// null, because a null first result leads to DownloadFileAsIPv4, which throws instead of
        /// returning null. Every exception is logged through LogWrapper and passed on to the
        /// caller, who owns the returned stream.
        /// </summary>
        public static Stream DownloadFile(string urlFile, string callerMRUIdentity, bool byPassCache = false, bool updateProxyInfo = false)
        {
            try
            {
                LOG.Debug("DownloadFile in");
                // The first attempt leaves bindIPEndPoint false, so the socket picks its local
                // address normally, and the cache is bypassed only if the caller asked for it.
                Stream downloadedStream = GetRemoteContent(urlFile, callerMRUIdentity, byPassCache, false, updateProxyInfo);
                if (downloadedStream == null)
                {
                    // This means the download failed for IPv6 conflict.
                    // Final attempt to download by forcing IPv4 usage
                    LOG.Debug("System will force IPv4 usage and try again");
                    // This second attempt always bypasses the cache and binds to IPv4, whatever
                    // byPassCache the caller gave.
                    downloadedStream = DownloadFileAsIPv4(urlFile, callerMRUIdentity, updateProxyInfo);
                }
                return downloadedStream;
            }
            catch (Exception ex)
            {
                LogWrapper.WriteLog("Unable to Download File. Reason: " + ex.Message);
                throw ex;
            }
        }

        /// <summary>
        /// Returns the body stream of the first 200 answer, trying each proxy entry before a direct
        /// request. A WebException on the direct request yields null, which DownloadFile takes as
        /// the cue for its IPv4 retry, and a non-200 direct answer also yields null; other
        /// exceptions there are rethrown. The stream belongs to an HttpWebResponse that is not
        /// disposed here, so the caller must close the stream to release the connection.
        /// </summary>
        private static Stream GetRemoteContent(string address, string callerMRUIdentity, bool byPassCache = false, bool bindIPEndPoint = false, bool updateProxyInfo = false)
        {
            // Both locals are captured by the proxy callback below. Because the callback itself
            // only returns true or false, these variables are how a successful response and its
            // stream leave it.
            HttpWebResponse httpResponse = null;
            Stream httpResponseStream = null;

            //Ticket 16349552910: Proxy network scenario with colons in URI
            address = address.Replace("\\", "/");
            address = Uri.EscapeUriString(address);

            List<ProxyList> proxyURLList = null;

            LOG.Debug("GetRemoteContent in");
            // A null or empty list skips the whole proxy block and goes straight to the direct
            // request.
            proxyURLList = Proxy.GetAllProxyURLList(address);

            if (proxyURLList != null && proxyURLList.Count > 0)
            {
                String usedProxy;
                LOG.Debug("GetRemoteContent Proxy case in ");
                usedProxy = string.Empty;
                // The store path joins MRUFolderPath with callerMRUIdentity, so callers with
                // different identities keep separate files. Reading MRUFolderPath also creates the
                // folder if needed.
                MRUXmlFileStore<ProxyList> mruStore = new MRUXmlFileStore<ProxyList>(Path.Combine(MRUFolderPath, callerMRUIdentity));
                // MRUAction receives the freshly read list, ProxyObjectComparer and the store; the
                // order in which entries reach the callback is decided inside MRUAction.
                MRUAction<ProxyList> mru = new MRUAction<ProxyList>(proxyURLList, new ProxyObjectComparer(), mruStore);

                // The loop body is empty: enumerating TryNextAction is what invokes the callback
                // for the proxy entries. The callback reports success by returning true after
                // leaving a 200 response in httpResponse and its stream in httpResponseStream.
                foreach (ProxyList item in mru.TryNextAction((proxyInfo) =>
                {

                    // One entry can hold several proxy addresses. Each non-blank address is tried
                    // in list order until one yields a 200, and blank or whitespace strings are
                    // skipped.
                    foreach (string proxyItem in proxyInfo?.ListOfProxy)
                    {
                        if (!string.IsNullOrWhiteSpace(proxyItem))
                        {
                            usedProxy = proxyItem;
                            // The flag is reset for every address, so only that address's own
                            // answer can start the authenticated retries.
                            bool IsProxyAuthenticationRequired = false;

                            LOG.Info("Trying Without Auth Proxy...");

                            try
                            {
                                // Create Https Client.
                                HttpWebRequest webRequest = (HttpWebRequest)WebRequest.Create(address);
                                webRequest.Method = "GET";
                                if (byPassCache)
                                {
                                    // BypassCache makes the request go to the server instead of
                                    // being answered from a local cache.
                                    webRequest.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.BypassCache);
                                }

                                if (bindIPEndPoint)
                                {
                                    // Binding the local end of the connection to IPAddress.Any
                                    // with port 0 gives an IPv4 local endpoint on any free port.
                                    // DownloadFileAsIPv4 relies on this to force IPv4.
                                    webRequest.ServicePoint.BindIPEndPointDelegate = (servicePount, remoteEndPoint, retryCount) =>
                                        new System.Net.IPEndPoint(System.Net.IPAddress.Any, 0);
                                }

                                LOG.Info("Trying with Proxy : " + proxyItem);
                                // The address string becomes the proxy URI. BypassProxyOnLocal
                                // false sends even local addresses through the proxy, and no
                                // credentials are set, so this is the unauthenticated attempt.
                                webRequest.Proxy = new WebProxy(proxyItem)
                                {
                                    BypassProxyOnLocal = false
                                };
                                // An error status such as 407 normally arrives as a WebException
                                // carrying the response rather than as a returned response, so the
                                // flag is usually set in the catch below.
                                httpResponse = (HttpWebResponse)webRequest.GetResponse();

                                if (httpResponse != null)
                                {
                                    if (httpResponse.StatusCode == HttpStatusCode.OK)
                                    {
                                        httpResponseStream = httpResponse.GetResponseStream();
                                        // Returning true keeps httpResponse undisposed, because
                                        // its stream is handed to the caller.
                                        return true;
                                    }
                                    else if (httpResponse.StatusCode == HttpStatusCode.ProxyAuthenticationRequired)
                                    {
                                        IsProxyAuthenticationRequired = true;
                                    }

                                    LOG.Info($"Download HTTP response : {httpResponse.StatusCode}");
                                    // Each unsuccessful answer is disposed here, before the next
                                    // attempt reuses httpResponse, so its connection is freed at
                                    // once.
                                    httpResponse.Dispose();
                                    httpResponse = null;
                                }

                                // The thrown WebException carries no response, so the catch below
                                // finds nothing to inspect. The flag already set from the status
                                // code is what still leads to the authenticated attempts.
                                if (httpResponseStream == null)
                                {
                                    //Will route Down to Computer Auth
                                    throw new WebException("Null HTTP Response stream.");
                                }
                            }
                            catch (WebException ex)
                            {
                                // Only a 407 sets the flag; timeouts, name-resolution errors and
                                // other statuses are logged and the code moves on to the next
                                // address.
                                if (ex.Response != null && ((HttpWebResponse)ex.Response).StatusCode == HttpStatusCode.ProxyAuthenticationRequired)
                                {
                                    IsProxyAuthenticationRequired = true;
                                }
                                LOG.Error($"Web Exception when trying to retrieve remote content. Details: {ex.Message}");
                            }
                            catch (Exception ex)
                            {
                                string logString = $"General Exception when trying to retrieve remote content. Details: {ex.Message}";
                                // A WebException wrapped inside another exception is checked too,
                                // so a 407 reported that way still starts the authenticated
                                // attempts.
                                if (ex.InnerException != null)
                                {
                                    if (ex.InnerException is WebException innerEx && innerEx.Response != null &&
                                        ((HttpWebResponse)innerEx.Response).StatusCode == HttpStatusCode.ProxyAuthenticationRequired)
                                    {
                                        IsProxyAuthenticationRequired = true;
                                    }
                                    logString += $", Inner Exception: {ex.InnerException.Message}";
                                }
                                LOG.Error(logString);
                            }
                            // When enabled, both authenticated modes run in turn: first as the
                            // active session's user, then as the process itself. The computer mode
                            // therefore still runs after a failed user attempt.
                            if (IsProxyAuthenticationRequired)
                            {
                                if (Proxy.IsEnableUserAuthProxy())
                                {
                                    LOG.Info("User Auth Proxy: Enabled");
                                    try
                                    {
                                        SafeTokenHandle safeTokenHandle;
                                        uint sessionId = 0;
                                        // Attempting to Get the Access Token:
                                        sessionId = CurrentUserUtils.GetActiveSessionId();
                                        LOG.Debug($"GetSid() dwSessionId = {sessionId}");
                                        // Active Session User Token.
                                        bool returnValue = WTSQueryUserToken(sessionId, out safeTokenHandle);
                                        LOG.Debug("Logon User Token called.");
                                        if (false == returnValue)
                                        {
                                            int ret = Marshal.GetLastWin32Error();
                                            LOG.Error($"Logon User Token failed with error code : {ret}");
                                        }
                                        else
                                        {
                                            // The using closes the token handle once the
                                            // impersonated request and its result check are
                                            // finished.
                                            using (safeTokenHandle)
                                            {
                                                LOG.Debug("Did LogonUser Succeed? " + (returnValue ? "Yes" : "No"));
                                                LOG.Debug($"Value of Windows NT token: {safeTokenHandle}");
                                                // These debug lines record the thread identity
                                                // before and after impersonation, so a failed switch
                                                // shows up in the log.
                                                LOG.Debug("Before impersonation: " + WindowsIdentity.GetCurrent().Name);

                                                // DangerousGetHandle passes the raw handle, so the
                                                // identity is created and used inside the using that
                                                // keeps safeTokenHandle open.
                                                using (WindowsIdentity newId = new WindowsIdentity(safeTokenHandle.DangerousGetHandle()))
                                                {
                                                    // While this context is active the thread runs as
                                                    // the session user, so the default credentials below
                                                    // belong to that user. Disposing the context reverts
                                                    // the thread to the process identity.
                                                    using (WindowsImpersonationContext impersonatedUser = newId.Impersonate())
                                                    {
                                                        LOG.Debug("After impersonation: " + WindowsIdentity.GetCurrent().Name);                                                       
                                                        try
                                                        {
                                                            // Create Https Client.
                                                            HttpWebRequest webRequest = (HttpWebRequest)WebRequest.Create(address);
                                                            webRequest.Method = "GET";
                                                            if (byPassCache)
                                                            {
                                                                webRequest.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.BypassCache);
                                                            }

                                                            if (bindIPEndPoint)
                                                            {
                                                                webRequest.ServicePoint.BindIPEndPointDelegate = (servicePount, remoteEndPoint, retryCount) =>
                                                                    new System.Net.IPEndPoint(System.Net.IPAddress.Any, 0);
                                                            }

                                                            LOG.Info("Trying with Proxy : " + proxyItem);
                                                            // UseDefaultCredentials together with
                                                            // CredentialCache.DefaultCredentials lets the
                                                            // proxy's challenge be answered with the
                                                            // impersonated user's Windows credentials.
                                                            webRequest.Proxy = new WebProxy(proxyItem)
                                                            {
                                                                BypassProxyOnLocal = false,
                                                                UseDefaultCredentials = true,
                                                                Credentials = CredentialCache.DefaultCredentials
                                                            };

                                                            // Failures here are only logged; httpResponse then
                                                            // stays null, and the check after the context closes
                                                            // falls through.
                                                            httpResponse = (HttpWebResponse)webRequest.GetResponse();
                                                        }
                                                        catch (WebException ex)
                                                        {
                                                            LOG.Error($"Web Exception when trying to retrieve remote content. Details: {ex.Message}");
                                                        }
                                                        catch (Exception ex)
                                                        {
                                                            LOG.Error($"General Exception when trying to retrieve remote content. Details: {ex.Message}");
                                                        }
                                                    }
                                                }
                                                LOG.Debug("After closing the context: " + WindowsIdentity.GetCurrent().Name);

                                                // The response is examined after impersonation has
                                                // ended, so reading it and any later work run as the
                                                // process identity.
                                                if (httpResponse != null)
                                                {
                                                    if (httpResponse.StatusCode == HttpStatusCode.OK)
                                                    {
                                                        httpResponseStream = httpResponse.GetResponseStream();
                                                        return true;
                                                    }

                                                    LOG.Info($"Download HTTP response : {httpResponse.StatusCode}");
                                                    httpResponse.Dispose();
                                                    httpResponse = null;
                                                }

                                                if (httpResponseStream == null)
                                                {
                                                    //Will route Down to Computer Auth
                                                    throw new WebException("Null HTTP Response stream.");
                                                }
                                            }
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        LOG.Info($"General Exception when trying to impersonate user. Details: {ex.Message}");
                                    }
                                }

                                // This attempt runs outside any impersonation, so
                                // DefaultCredentials are those of the account the process runs
                                // under, not the session user's.
                                if (Proxy.IsEnableComputerAuthProxy())
                                {
                                    LOG.Info("Computer Auth Proxy: Enabled");
                                    try
                                    {
                                        // Create Https Client.
                                        HttpWebRequest webRequest = (HttpWebRequest)WebRequest.Create(address);
                                        webRequest.Method = "GET";
                                        if (byPassCache)
                                        {
                                            webRequest.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.BypassCache);
                                        }

                                        if (bindIPEndPoint)
                                        {
                                            webRequest.ServicePoint.BindIPEndPointDelegate = (servicePount, remoteEndPoint, retryCount) =>
                                                new System.Net.IPEndPoint(System.Net.IPAddress.Any, 0);
                                        }

                                        LOG.Info("Trying with Proxy : " + proxyItem);
                                        webRequest.Proxy = new WebProxy(proxyItem)
                                        {
                                            BypassProxyOnLocal = false,
                                            UseDefaultCredentials = true,
                                            Credentials = CredentialCache.DefaultCredentials
                                        };

                                        // The result is handled like the other attempts: a 200
                                        // returns true with the response kept, and anything else
                                        // is disposed and cleared.
                                        httpResponse = (HttpWebResponse)webRequest.GetResponse();
                                        if (httpResponse != null)
                                        {
                                            if (httpResponse.StatusCode == HttpStatusCode.OK)
                                            {
                                                httpResponseStream = httpResponse.GetResponseStream();
                                                return true;
                                            }

                                            LOG.Info($"Download HTTP response : {httpResponse.StatusCode}");
                                            httpResponse.Dispose();
                                            httpResponse = null;
                                        }

                                        if (httpResponseStream == null)
                                        {
                                            // This will never arrive here, it is more of a safeguard.
                                            throw new WebException("Null HTTP Response stream.");
                                        }
                                    }
                                    catch (WebException ex)
                                    {
                                        LOG.Error($"Web Exception when trying to retrieve remote content. Details: {ex.Message}");
                                    }
                                    catch (Exception ex)
                                    {
                                        LOG.Error($"General Exception when trying to retrieve remote content. Details: {ex.Message}");
                                    }
                                }
                            }

                        }
                    }

                    // This is reached when no address in this entry gave a 200, which lets the
                    // next entry be tried.
                    return false;
                }))
                {

                }

                // Reached after the proxy entries are tried; a 200 left in httpResponse is used.
                // Other answers were disposed and cleared, so the request then goes direct.
                if (httpResponse != null)
                {
                    if (httpResponse.StatusCode == HttpStatusCode.OK)
                    {
                        httpResponseStream = httpResponse.GetResponseStream();
                        return httpResponseStream;
                    }

                    LOG.Info($"Download HTTP response : {httpResponse.StatusCode}");
                    // The disposed response is not cleared, but the direct request below reassigns
                    // httpResponse before it is read again.
                    httpResponse.Dispose();
                }
            }

            // The direct attempt is also the fallback after every proxy fails. No Proxy is
            // assigned, so the request uses the runtime's default proxy settings.
            try
            {
                LOG.Info("GetRemoteContent NonProxy case in");
                // Create Https Client.
                HttpWebRequest webRequest = (HttpWebRequest)WebRequest.Create(address);
                webRequest.Method = "GET";
                if (byPassCache)
                {
                    webRequest.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.BypassCache);
                }

                if (bindIPEndPoint)
                {
                    webRequest.ServicePoint.BindIPEndPointDelegate = (servicePount, remoteEndPoint, retryCount) =>
                        new System.Net.IPEndPoint(System.Net.IPAddress.Any, 0);
                }

                httpResponse = (HttpWebResponse)webRequest.GetResponse();
                if (httpResponse != null
                    && httpResponse.StatusCode == HttpStatusCode.OK)
                {
                    httpResponseStream = httpResponse.GetResponseStream();
                    LOG.Info("GetRemoteContent NonProxy case in sucess");
                }
                else
                {
                    LOG.Error("GetRemoteContent NonProxy case in failure");
                    httpResponse.Dispose();
                }
            }
            catch (WebException ex)
            {
                LOG.Error($"Web Exception when trying to retrieve remote content. Details: {ex.Message}");
                // Returning null instead of throwing is what lets DownloadFile try again over
                // IPv4. Any other exception type is rethrown below and ends the download.
                return null;
            }
            catch (Exception ex)
            {
                LOG.Error($"Exception when trying to retrieve remote content. Details: {ex.Message}");
                throw ex;
            }
            // This is null when the direct answer was not a 200.
            return httpResponseStream;
        }

        /// <summary>
        /// This is the second and last attempt. The cache is always bypassed and the local endpoint
        /// is bound to IPv4, for the proxy attempts as well as the direct one. A null result
        /// becomes a WebException, so this method never returns null.
        /// </summary>
        private static Stream DownloadFileAsIPv4(string urlFile, string callerMRUIdentity, bool updateProxyInfo)
        {
            var byPassCache = true;
            var stream = GetRemoteContent(urlFile, callerMRUIdentity, byPassCache, true, updateProxyInfo);

            if (stream == null)
            {
                LogWrapper.WriteLog("Unable to retrieve remote content.");
                throw new WebException("Unable to access remote content");
            }

            return stream;
        }

        /// <summary>
        /// Method to Send HTTP Request/ Response.
        /// </summary>
        public static WebResponse HttpWebRequesthandler(string url, string method, string callerMRUIdentity)
        {
            //Ticket 16349552910: Proxy network scenario with colons in URI
            url = url.Replace("\\", "/");
            // This applies the same normalisation as GetRemoteContent, so both methods build
            // identical URIs from the same input.
            url = Uri.EscapeUriString(url);

            // Sends a request with the given HTTP method and returns the WebResponse itself, which
            // the caller must dispose. It tries proxies in the same order as GetRemoteContent, but
            // decides on authenticated retries with Proxy.CheckValidNTLMAuthProxyProtocol rather
            // than a 407 check. It catches every exception and returns null when the final direct
            // request throws.
            WebResponse response = null;
            try
            {

                // This call is inside the try, so a failure while listing proxies is logged, skips
                // the direct attempt as well, and makes the method return null.
                List<ProxyList> proxyURLList = Proxy.GetAllProxyURLList(url);
                if (proxyURLList != null && proxyURLList.Count > 0)
                {
                    // The store file path is built from Constants.MRUFolderPath, not from this
                    // class's MRUFolderPath property, and joined with callerMRUIdentity.
                    MRUXmlFileStore<ProxyList> mruStore = new MRUXmlFileStore<ProxyList>(Path.Combine(Constants.MRUFolderPath, callerMRUIdentity));
                    MRUAction<ProxyList> mru = new MRUAction<ProxyList>(proxyURLList, new ProxyObjectComparer(), mruStore);
                    // As in GetRemoteContent, the empty loop only drives the callback, and a 200
                    // is passed out by leaving it in response.
                    foreach (ProxyList item in mru.TryNextAction((proxyInfo) =>
                    {
                        foreach (string proxyItem in proxyInfo?.ListOfProxy)
                        {
                            if (!string.IsNullOrWhiteSpace(proxyItem))
                            {
                                try
                                {
                                    LOG.Debug("Retrieved Address = " + url + " Proxy =  " + proxyItem);
                                    // The flag is set from whichever response the first attempt
                                    // produced, whether returned or carried by an exception. If it
                                    // stays false, this address gets no authenticated retry.
                                    bool retryUserApprovedProxyAuth = false;
                                    LogWrapper.WriteLog("Trying Without Auth Proxy...");

                                    try
                                    {
                                        WebRequest wrReq = WebRequest.Create(url);
                                        wrReq.Method = method;
                                        WebProxy proxy = new WebProxy(proxyItem)
                                        {
                                            BypassProxyOnLocal = false
                                        };
                                        wrReq.Proxy = proxy;
                                        response = wrReq.GetResponse();

                                        if (response != null)
                                        {
                                            HttpWebResponse httpResponse = (HttpWebResponse)response;
                                            if (httpResponse.StatusCode == HttpStatusCode.OK)
                                            {
                                                // The 200 response stays in response, undisposed,
                                                // for the caller.
                                                return true;
                                            }
                                            // The check runs before the response is disposed,
                                            // while its headers can still be read.
                                            retryUserApprovedProxyAuth = Proxy.CheckValidNTLMAuthProxyProtocol(httpResponse);
                                            LogWrapper.WriteLog(string.Format("HttpWebResponse =  {0}", httpResponse.StatusCode));
                                            httpResponse.Dispose();
                                            response = null;
                                        }
                                    }
                                    catch (WebException wex)
                                    {
                                        // Casting a null Response gives null and the null check
                                        // follows, so an exception without a response is only
                                        // logged.
                                        HttpWebResponse httpResponse = (HttpWebResponse)(wex.Response);
                                        if (wex.Response != null)
                                        {
                                            retryUserApprovedProxyAuth = Proxy.CheckValidNTLMAuthProxyProtocol(httpResponse);
                                            httpResponse.Dispose();
                                        }
                                        LogWrapper.WriteLog("Web Exception when trying to retrieve remote content. Details: " + wex.Message);
                                    }
                                    catch (Exception orex)
                                    {
                                        string logString = "General Exception when trying to retrieve remote content. Details: " + orex.Message;
                                        if (orex.InnerException != null)
                                        {
                                            // A wrapped WebException gets the same inspection as a
                                            // direct one.
                                            WebException innerEx = orex.InnerException as WebException;
                                            if (innerEx != null)
                                            {
                                                HttpWebResponse httpResponse = (HttpWebResponse)(innerEx.Response);
                                                if (innerEx.Response != null)
                                                {
                                                    retryUserApprovedProxyAuth = Proxy.CheckValidNTLMAuthProxyProtocol(httpResponse);
                                                    httpResponse.Dispose();
                                                }
                                            }
                                            logString += ", Inner Exception: " + orex.InnerException.Message;
                                        }
                                        LogWrapper.WriteLog(logString ?? "");
                                    }

                                    if (retryUserApprovedProxyAuth)
                                    {
                                        // User mode comes first and computer mode second, each
                                        // only when enabled, in the same order as
                                        // GetRemoteContent.
                                        if (Proxy.IsEnableUserAuthProxy())
                                        {
                                            LogWrapper.WriteLog("User Auth Proxy: Enabled");
                                            try
                                            {
                                                SafeTokenHandle safeTokenHandle;
                                                uint sessionId = 0;

                                                // Attempting to Get the Access Token:
                                                sessionId = CurrentUserUtils.GetActiveSessionId();
                                                LogWrapper.WriteLog(string.Format("GetSid() dwSessionId = {0}", sessionId));

                                                // Active Session User Token.
                                                bool returnValue = WTSQueryUserToken(sessionId, out safeTokenHandle);

                                                LogWrapper.WriteLog("Logon User Token called.");
                                                // A false result leaves the user attempt without a
                                                // token. The error code is logged and the computer
                                                // attempt still follows.
                                                if (false == returnValue)
                                                {
                                                    int ret = System.Runtime.InteropServices.Marshal.GetLastWin32Error();
                                                    LogWrapper.WriteLog(string.Format("Logon User Token failed with error code : {0}", ret));
                                                }
                                                else
                                                {
                                                    using (safeTokenHandle)
                                                    {
                                                        LogWrapper.WriteLog("Did LogonUser Succeed? " + (returnValue ? "Yes" : "No"));
                                                        LogWrapper.WriteLog(string.Format("Value of Windows NT token: {0}", safeTokenHandle));
                                                        LogWrapper.WriteLog("Before impersonation: " + WindowsIdentity.GetCurrent().Name);

                                                        using (WindowsIdentity newId = new WindowsIdentity(safeTokenHandle.DangerousGetHandle()))
                                                        {
                                                            // The request is sent while impersonating, and its
                                                            // result is checked only after the context is
                                                            // disposed and the thread has reverted.
                                                            using (WindowsImpersonationContext impersonatedUser = newId.Impersonate())
                                                            {
                                                                LogWrapper.WriteLog("After impersonation: " + WindowsIdentity.GetCurrent().Name);
                                                                try
                                                                {
                                                                    WebRequest wrReq = WebRequest.Create(url);
                                                                    wrReq.Method = method;
                                                                    WebProxy proxy = new WebProxy(proxyItem)
                                                                    {
                                                                        BypassProxyOnLocal = false,
                                                                        UseDefaultCredentials = true,
                                                                        Credentials = CredentialCache.DefaultCredentials
                                                                    };

                                                                    wrReq.Proxy = proxy;
                                                                    response = wrReq.GetResponse();
                                                                }
                                                                catch (WebException wex)
                                                                {
                                                                    LogWrapper.WriteLog("Web Exception when trying to retrieve remote content. Details: " + wex.Message);
                                                                }
                                                                catch (Exception orex)
                                                                {
                                                                    LogWrapper.WriteLog("General Exception when trying to retrieve remote content. Details: " + orex.Message);
                                                                }
                                                            }
                                                        }
                                                        LogWrapper.WriteLog("After closing the context: " + WindowsIdentity.GetCurrent().Name);

                                                        // Only a 200 ends the search; anything else is
                                                        // disposed and cleared before the computer attempt.
                                                        if (response != null)
                                                        {
                                                            HttpWebResponse httpResponse = (HttpWebResponse)response;
                                                            if (httpResponse.StatusCode == HttpStatusCode.OK)
                                                            {
                                                                return true;
                                                            }
                                                            LogWrapper.WriteLog(string.Format("HttpWebResponse =  {0}", httpResponse.StatusCode));
                                                            httpResponse.Dispose();
                                                            response = null;
                                                        }
                                                    }
                                                }
                                            }
                                            catch (Exception orex)
                                            {
                                                LogWrapper.WriteLog("General Exception when trying to impersonate user. Details: " + orex.Message);
                                            }
                                        }

                                        if (Proxy.IsEnableComputerAuthProxy())
                                        {
                                            LogWrapper.WriteLog("Computer Auth Proxy: Enabled");
                                            try
                                            {
                                                // This request is sent as the process identity,
                                                // offering that identity's default credentials to
                                                // the proxy.
                                                WebRequest wrReq = WebRequest.Create(url);
                                                wrReq.Method = method;
                                                WebProxy proxy = new WebProxy(proxyItem)
                                                {
                                                    BypassProxyOnLocal = false,
                                                    UseDefaultCredentials = true,
                                                    Credentials = CredentialCache.DefaultCredentials
                                                };
                                                wrReq.Proxy = proxy;
                                                response = wrReq.GetResponse();

                                                if (response != null)
                                                {
                                                    HttpWebResponse httpResponse = (HttpWebResponse)response;
                                                    if (httpResponse.StatusCode == HttpStatusCode.OK)
                                                    {
                                                        return true;
                                                    }
                                                    LogWrapper.WriteLog(string.Format("HttpWebResponse =  {0}", httpResponse.StatusCode));
                                                    httpResponse.Dispose();
                                                    response = null;
                                                }
                                            }
                                            catch (WebException wex)
                                            {
                                                LogWrapper.WriteLog("Web Exception when trying to retrieve remote content. Details: " + wex.Message);
                                            }
                                            catch (Exception orex)
                                            {
                                                LogWrapper.WriteLog("General Exception when trying to retrieve remote content. Details: " + orex.Message);
                                            }
                                        }
                                    }
                                }
                                catch (Exception ex)
                                {
                                    LOG.Info($"General Exception when trying to retrieve remote content. Details: {ex.Message}");
                                }

                            }
                        }

                        // No address in this entry produced a 200.
                        return false;
                    }))
                    {

                    }

                    // A non-200 was disposed and cleared where it was received, so a response left
                    // here is a 200; without one the request goes direct.
                    if (response != null)
                    {
                        if (((HttpWebResponse)response).StatusCode == HttpStatusCode.OK)
                        {
                            return response;
                        }
                        response.Dispose();
                    }

                }
                //Redundancy: This path will be executed in the event of the proxy failure
                WebRequest webRequest = WebRequest.Create(url);
                webRequest.Method = method;
                // The direct response is returned without a status check. If this call throws,
                // response stays null, and null is what the method returns.
                response = webRequest.GetResponse();
            }
            catch (WebException wex)
            {
                LogWrapper.WriteLog("Web Exception when trying to retrieve remote content. Details: " + wex.Message);
            }
            catch (Exception ex)
            {
                LogWrapper.WriteLog("Exception when trying to retrieve remote content. Details: " + ex.Message);
            }

            return response;
        }
    }

}
