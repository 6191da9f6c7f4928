/*
 * Carries messages to the service through an RpcClient bound to a named endpoint. Open and Close
 * turn the client's integer status into an AnalyticsResult, with zero meaning success. Send
 * reopens the connection before every command and then takes its result code from the reply text.
 * OpenOrConnected exposes a bare Open so AutoDataEmitter can probe availability without the
 * connect handshake.
 */
using IXVEVO.Analytics.Session;
using Ixvevo.Bridge.Client;
using System;

namespace IXVEVO.Analytics.Emitters
{
    internal class RpcDataEmitter : AbstractDataEmitter
    {
        private static readonly log4net.ILog LOG = log4net.LogManager.GetLogger(typeof(RpcDataEmitter));

        #region variables
        private RpcClient _rpcClient;
        /// <summary>
        /// Default endpoint that the constructor binds the client to.
        /// </summary>
        private string _rpcEndpointName = "HPAnalyticsRpcEndpoint";
        #endregion

        public RpcDataEmitter(AppSession appSession) : base(appSession, DataEmitterType.RPC)
        {
            // Spawn RPCClient for attached endpoint
            _rpcClient = RpcClient.GetClientForEndpoint(_rpcEndpointName);
        }
        
        public string RpcEndpointName
        {
            get { return _rpcEndpointName; }
            // Assigning a new name replaces the client with one for that endpoint, so later calls
            // to Open and Send use it.
            set { _rpcEndpointName = value; _rpcClient = RpcClient.GetClientForEndpoint(value); }
        }

        #region IEmitter

        protected override AnalyticsResult Open()
        {
            var resultCode = AnalyticsResult.Success;
            var result = _rpcClient.OpenConnection();
            LOG.Info($"Open Result: {result}");

            // Only the two codes checked below get their own results; any other nonzero status
            // becomes GenericError.
            if (result != 0)
            {
                LOG.Error($"RPC Open failed: error code: {result}");
                //Check if RPC Server is available
                if (result == 1722)
                {
                    resultCode = AnalyticsResult.RPCServerUnavailable;
                }
                else if (result == 5)
                {
                    resultCode = AnalyticsResult.RPCAccessDenied;
                }
                else resultCode = AnalyticsResult.GenericError;
            }
            LOG.Info($"Open returns: {resultCode}");
            return resultCode;
        }

        protected override AnalyticsResult Close()
        {
            var resultCode = AnalyticsResult.Success;
            var result = _rpcClient.CloseConnection();
            // Any nonzero status from closing becomes GenericError.
            if (result != 0)
            {
                resultCode = AnalyticsResult.GenericError;
            }
            LOG.Warn($"Close Result: {resultCode}");
            return resultCode;
        }

        protected override string Send(string pMessage, out AnalyticsResult sendErrorCode)
        {
            string resultMessage = String.Empty;
            int resultCode = 0;
            sendErrorCode = AnalyticsResult.Success;

            // If this open fails, the command is never run, and the caller gets an empty reply
            // with GenericError.
            if (this.Open().Success())
            {
                resultCode = _rpcClient.ExecuteCommand("TA",
                                                        0u,
                                                        pMessage, out resultMessage);
                // A nonzero command status clears the reply, so the conversion below sees an empty
                // string.
                if (resultCode != 0)
                {
                    sendErrorCode = AnalyticsResult.GenericError;
                    resultMessage = String.Empty;
                }
            }
            else
            {
                LOG.Error("Open call failed.");
                sendErrorCode = AnalyticsResult.GenericError;
                resultMessage = String.Empty;
                return resultMessage;
            }
            LOG.Warn($"Send Result: {resultMessage}");
            // This replaces any code set above, so the reply text alone decides the result. An
            // empty reply has no marker and parses to an empty error code, which is not a map key;
            // Enum.Parse then throws on the empty string, the exception is caught, and the result
            // is GenericError. A reply containing "::ACK::" gives Success.
            sendErrorCode = AnalyticsResultMethods.MessageToStatusCode(resultMessage);

            return resultMessage;
        }

        /// <summary>
        /// Opens without sending the connect message, and it is public so AutoDataEmitter can call
        /// it.
        /// </summary>
        public AnalyticsResult OpenOrConnected()
        {
            return this.Open();
        }
        #endregion

    }
}
