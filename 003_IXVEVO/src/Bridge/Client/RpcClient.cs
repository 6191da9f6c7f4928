/*
 * Wraps a native RPC connection to one named endpoint and runs string commands over it. Callers
 * get the shared instance from GetClientForEndpoint and call OpenConnection, which allocates two
 * pointer slots for the native library to fill. ExecuteCommand and its async forms then read the
 * context handle from its slot and return the response text. CloseConnection closes the native
 * side and frees the slots. The open flag, the slots and RpcServerInfo are guarded by lockObj, and
 * each endpoint logs through its own event source.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using System.Runtime.InteropServices;

using Newtonsoft.Json;

using Ixvevo.Bridge.Logging;
using IXVEVO.Hsa.Models;
using Ixvevo.Bridge.Client.Error;

namespace Ixvevo.Bridge.Client
{
    /// <summary>
    /// One client per endpoint name, shared through GetClientForEndpoint. Open, close and each
    /// command, its native call included, are serialized on lockObj.
    /// </summary>
    internal class RpcClient
    {
        // Endpoint names
        public const string SysInfoEndpoint = "HPSysInfoRpcEndpoint";
        public const string AppHelperEndpoint = "HPAppHelperRpcEndpoint";
        public const string NetworkEndpoint = "HPNetworkRpcEndpoint";
        public const string OmenEndpoint = "HPOmenRpcEndpoint";
        public const string DiagnosticsEndpoint = "HPDiagnosticsRpcEndpoint";
        public const string AnalyticsEndpoint = "HPAnalyticsRpcEndpoint";
        public const string PerfAdvisorEndpoint = "HPPerfAdvisorRpcEndpoint";

        // Error messages
        public const string UnrecognizedRpcEndpointException = "Unrecognized RPC endpoint name";

        //constants
        private const int ServerInfoMaxSize = 128;

        //members
        private string endpoint = null;
        /// <summary>
        /// Passed to the native open as the client id; it is set once in the constructor.
        /// </summary>
        private string clientId = null;

        /// <summary>
        /// Address of an unmanaged pointer-sized slot that the native open writes the binding into.
        /// It is zero when no slot is allocated.
        /// </summary>
        private IntPtr pBindingHandle = IntPtr.Zero;
        /// <summary>
        /// Address of an unmanaged slot that holds the context handle. ExecuteCommand reads the
        /// handle out of it on each call.
        /// </summary>
        private IntPtr ppContextHandle = IntPtr.Zero;
        /// <summary>
        /// Set only when the native open returns success. It gates both ExecuteCommand and the
        /// native close.
        /// </summary>
        private bool connectionOpen = false;

        private IHsaEventSource Logger = null; // this is logger for the specific service/endpoint

        // dictionary of the loggers per endpoint
        private static readonly Lazy<Dictionary<string, IHsaEventSource>> loggers = new Lazy<Dictionary<string, IHsaEventSource>>(
            () => new Dictionary<string, IHsaEventSource>() {
                    { SysInfoEndpoint, SystemInformationEventSource.Log },
                    { AppHelperEndpoint, ApplicationHelperEventSource.Log },
                    { NetworkEndpoint, NetworkEventSource.Log },
                    { OmenEndpoint, OmenEventSource.Log },
                    { DiagnosticsEndpoint, DiagnosticsEventSource.Log },
                    { PerfAdvisorEndpoint, PerfAdvisorEventSource.Log }
            });

        //dictionary of created clients
        private static ConcurrentDictionary<string, RpcClient> clients = new ConcurrentDictionary<string, RpcClient>();

        #region singleton management
        public static RpcClient GetClientForEndpoint(string rpcEndpoint, string id)
        {
            if (!string.IsNullOrEmpty(rpcEndpoint))
            {
                // The RpcClient argument is built on every call, even when the key already exists.
                // The unused instance is dropped, and its finalizer runs CloseConnection, which
                // only logs when nothing is open. Null or empty names return null.
                return clients.GetOrAdd(rpcEndpoint, new RpcClient(rpcEndpoint));
            }
            return null;
        }

        public static RpcClient GetClientForEndpoint(string rpcEndpoint)
        {
            if (!string.IsNullOrEmpty(rpcEndpoint))
            {
                return clients.GetOrAdd(rpcEndpoint, new RpcClient(rpcEndpoint));
            }
            return null;
        }
        #endregion singleton management

        private readonly object lockObj = new object();

        #region constructors
        /// <summary>
        /// Endpoints missing from loggers, such as AnalyticsEndpoint, log through the system
        /// information source. RpcServerInfo holds a null version until an open returns server
        /// data.
        /// </summary>
        private RpcClient(string rpcEndpoint)
        {
            endpoint = rpcEndpoint;
            // create event source for the specified endpoint
            Logger = loggers.Value.ContainsKey(endpoint) ? loggers.Value[endpoint] : loggers.Value[SysInfoEndpoint];
            clientId = "debug";

            pBindingHandle = IntPtr.Zero;
            ppContextHandle = IntPtr.Zero;
            connectionOpen = false;
            RpcServerInfo = new ServerInfo();
         }

        /// <summary>
        /// Runs on the finalizer thread; it closes a connection that is still open and frees the
        /// slots.
        /// </summary>
        ~RpcClient()
        {
            // best effort to close the connection
            CloseConnection();
        }
        #endregion constructors

        #region properties
        public ServerInfo RpcServerInfo { get; private set; }
        #endregion properties

        #region methods

        public int OpenConnection()
        {
            int status = ClientErrors.HpHsaSuccess;

            lock (lockObj) 
            {
                // Runs before the open check. It only allocates slots that are zero, so repeated
                // calls reuse them.
                AllocateHandles();
                // An already open connection returns success without calling the native open
                // again.
                if (connectionOpen != true)
                {
                    StringBuilder info = new StringBuilder(ServerInfoMaxSize);
                    // The StringBuilder capacity and the size passed are both ServerInfoMaxSize,
                    // 128 characters.
                    status = NativeMethods.OpenRpcConnection(endpoint, clientId, ServerInfoMaxSize, info, pBindingHandle, ppContextHandle);
                    if (status == ClientErrors.HpHsaSuccess && info.Length > 0)
                    {
                        try
                        {
                            // Parsed only when the open succeeded and returned text; otherwise
                            // RpcServerInfo keeps its previous value.
                            RpcServerInfo = JsonConvert.DeserializeObject<ServerInfo>(info.ToString(), new ServerInfoConverter());
                        }
                        catch (Exception e)
                        {
                            Logger.Error($"Deserializing ServerInfo json failed with message: {e.Message}");
                            // A parse failure leaves the connection open and the status
                            // successful, but with no server information.
                            RpcServerInfo = null;
                        }

                    }
                    // On failure the flag stays false, but the slots remain allocated until
                    // CloseConnection frees them.
                    connectionOpen = (status == ClientErrors.HpHsaSuccess);
                    Logger.Info("RpcClient.OpenRpcConnection returning with status " + status);
                }
            }
            return status;
        }

        public int OpenConnection(out ServerInfo serverInfo)
        {
            int status = OpenConnection();
            // Read after the lock is released, so it may be null after a parse failure.
            serverInfo = RpcServerInfo;
            return status;
        }

        public int CloseConnection()
        {
            int status = ClientErrors.HpHsaSuccess;
            lock (lockObj)
            {
                // The native close runs only for an open connection; otherwise the status stays
                // success.
                if (connectionOpen == true)
                {
                    status = NativeMethods.CloseRpcConnection(pBindingHandle, ppContextHandle);
                    connectionOpen = false;
                }
                Logger.Info("RpcClient.CloseRpcConnection returning with status " + status);
                // Slots are freed on every call, whether a connection was open or not, and reset
                // to zero, so the next OpenConnection allocates fresh ones.
                DeallocateHandles();
            }
            return status;
        }

        public async Task<RpcClientResult> ExecuteCommandAsync(string serviceProvider, uint command, string message, RpcProgressCallback cb)
        {
            // Task.Run moves the blocking native call, including the wait on lockObj, onto a
            // thread pool thread.
            return await Task.Run(() =>
            {
                RpcClientResult result;
                // RpcClientResult is a value type, so its fields can be set one by one; Message is
                // filled through the out parameter.
                result.Status = this.ExecuteCommand(serviceProvider, command, message, cb, out result.Message);

                return result;
            });
        }

        public async Task<RpcClientResult> ExecuteCommandAsync(string serviceProvider, uint command, string message)
        {
            return await Task.Run(() =>
            {
                RpcClientResult result;
                result.Status = this.ExecuteCommand(serviceProvider, command, message, null, out result.Message);

                return result;
            });
        }

        /// <summary>
        /// Returns a status code and sets response only when the native call succeeds. The
        /// validation and allocation failure paths leave it null.
        /// </summary>
        public int ExecuteCommand(string serviceProvider, uint command, string message, RpcProgressCallback cb, out string response)
        {
            IntPtr resultHandle = IntPtr.Zero;
            int status = ClientErrors.HpHsaSuccess;
            response = null;

            // An empty message is accepted; only a null one is rejected, along with a null or
            // empty provider. This check runs before the lock is taken.
            if (string.IsNullOrEmpty(serviceProvider) || message == null)
            {
                Logger.Error(ClientErrors.Errors[ClientErrors.NullParameter]);
                return ClientErrors.NullParameter;
            }

            // The open check, the read of the context handle and the native call share the
            // lock, so a concurrent CloseConnection cannot free ppContextHandle or close the
            // connection while a command uses them.
            lock (lockObj)
            {
                if (connectionOpen == false)
                {
                    Logger.Error(ClientErrors.Errors[ClientErrors.ConnectionNotOpen]);
                    return ClientErrors.ConnectionNotOpen;
                }

                try
                {
                    // A pointer-sized slot that the native call writes the response address into;
                    // the finally block below frees it.
                    resultHandle = Marshal.AllocHGlobal(Marshal.SizeOf<IntPtr>());
                }
                catch (OutOfMemoryException)
                {
                    Logger.Error(ClientErrors.Errors[ClientErrors.OutOfMemory]);
                    return ClientErrors.OutOfMemory;
                }

                try
                {
                    // The slot holds the handle that the native open wrote, and the handle value,
                    // not the slot address, is what gets passed.
                    IntPtr handle = Marshal.PtrToStructure<IntPtr>(ppContextHandle);
                    CommandCallback cbt = null;
                    if (cb != null)
                    {
                        // Wraps the caller's callback so that any exception it throws is logged
                        // instead of escaping into the native caller.
                        cbt = (string data) =>
                        {
                            try
                            {
                                cb(data);
                            }
                            catch (Exception e)
                            {
                                Logger.Error("Supplied callback threw exception: " + e.Message);
                            }
                        };
                    }
                    Logger.Info("Calling NativeMethods.RpcExecuteCommand");

                    status = NativeMethods.RpcExecuteCommand(handle, serviceProvider, command, message, cbt, resultHandle);

                    Logger.Info("NativeMethods.RpcExecuteCommand returned");

                    if (status == ClientErrors.HpHsaSuccess)
                    {
                        // Reads the response address from the slot, converts the UTF-16 string,
                        // then frees the native buffer with the library's own free function.
                        IntPtr resultAddress = Marshal.PtrToStructure<IntPtr>(resultHandle);
                        response = Marshal.PtrToStringUni(resultAddress);
                        NativeMethods.RpcUserFreeMem(resultAddress);
                    }
                    else
                    {
                        Logger.Error("NativeMethods.RpcExecuteCommand returned with status " + status);
                    }
                }
                catch (Exception e)
                {
                    // Any exception, including one from a marshaling step, becomes this client
                    // code.
                    status = ClientErrors.ExceptionMakingNativeCall;
                    Logger.Error(ClientErrors.Errors[ClientErrors.ExceptionMakingNativeCall] + " - " + e.Message);

                }
                finally
                {
                    // Runs on every path once the slot exists, including native failures and
                    // exceptions.
                    Marshal.FreeHGlobal(resultHandle);
                }
            }

            return status;
        }

        /// <summary>
        /// Same as the five-argument form, but with no progress callback.
        /// </summary>
        public int ExecuteCommand(string serviceProvider, uint command, string message, out string response)
        {
            return this.ExecuteCommand(serviceProvider, command, message, null, out response);
        }

        #endregion methods

        #region utility methods
        /// <summary>
        /// Allocates only the missing slots; AllocHGlobal does not zero the new memory.
        /// </summary>
        private void AllocateHandles()
        {
            if (pBindingHandle == IntPtr.Zero )
            {
                pBindingHandle = Marshal.AllocHGlobal(Marshal.SizeOf<IntPtr>());
            }
            if ( ppContextHandle == IntPtr.Zero )
            {
                ppContextHandle = Marshal.AllocHGlobal(Marshal.SizeOf<IntPtr>());
            }
        }

        /// <summary>
        /// Frees each slot and zeroes its field, so a second call frees nothing.
        /// </summary>
        private void DeallocateHandles()
        {
            if (pBindingHandle != IntPtr.Zero )
            {
                Marshal.FreeHGlobal(pBindingHandle);
                pBindingHandle = IntPtr.Zero;
            }
            if (ppContextHandle != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(ppContextHandle);
                ppContextHandle = IntPtr.Zero;
            }
        }
        #endregion utility methods
    }
}
