using System;
using System.IO;
using System.IO.Pipes;
using System.Reflection;
using log4net;
using IXVEVO.Analytics.Session;
using IXVEVO.Analytics.Helpers;
using System.Text;

namespace IXVEVO.Analytics.Emitters
{
    /// <summary>
    /// Emitter to send collected data to TelemetryAdapter
    /// </summary>
    class NamedPipeDataEmitter : AbstractDataEmitter
    {
        /// <summary>
        /// logger to record debug
        /// </summary>
        private static readonly ILog LOG = LogManager.GetLogger(typeof(NamedPipeDataEmitter));

        /// <summary>
        /// name of pipe to connect to
        /// </summary>
        private const string pipeName = "2C7B51A6-ED37-4DC2-897D-6AF4E525BF94";

        /// <summary>
        /// client to named pipe
        /// </summary>
        NamedPipeClientStream namedPipeClient;

        /// <summary>
        /// Timeout in milliseconds for the named pipe client connection.
        /// </summary>
        const int ConnectTimeoutInMilliseconds = 1000;

        /// <summary>
        /// constructor with app session object to track usage
        /// </summary>
        /// <param name="appSession"></param>
        public NamedPipeDataEmitter(AppSession appSession) :
               base(appSession, DataEmitterType.NamedPipe)
        {
        }

        /// <summary>
        /// opens the emitter
        /// </summary>
        /// <returns>the result of opening</returns>
        protected override AnalyticsResult Open()
        {
            // close any open pipe
            if (namedPipeClient != null)
            {
                // Reopening disposes the previous client first, so only one pipe handle is held.
                this.Close();
            }

            return NamedPipeExceptionBubbler(AnalyticsResult.Success, () =>
                {
                    AnalyticsResult result = AnalyticsResult.Success;
                    namedPipeClient = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut);

                    // attempt to connect
                    namedPipeClient.Connect(ConnectTimeoutInMilliseconds);
                    // ReadMessage relies on message mode: IsMessageComplete marks where one reply
                    // ends. The pipe must be connected before this is set.
                    namedPipeClient.ReadMode = PipeTransmissionMode.Message;

                    // Get assemble signed information
                    bool isTAClientSigned = CurrentAssemblySecurityHelper.IsSigned;
                    // Get named pipe server signed information
                    bool isNamedPipeSecure = NamedPipeSecurityHelper.ServerIsSecure(namedPipeClient);
                    LOG.Info(string.Format("Current asembly signed result: {0}", isTAClientSigned));
                    LOG.Info(string.Format("Named pipe secure: {0}", isNamedPipeSecure));
                    // If current assembly is signed, then named pipe server should also be signed
                    if (isTAClientSigned && !isNamedPipeSecure)
                    {
                        LOG.Error(string.Format("Current assembly is Signed but Named Pipe is not secure, do not communicate"));
                        result = AnalyticsResult.ServerNotSigned;
                        // Disposes and nulls the client, so later Send calls write nothing.
                        this.Close();
                    }
                    return result;
                });
        }

        /// <summary>
        /// sends a message to the emitter
        /// </summary>
        /// <param name="message">a message to send</param>
        /// <returns>the response to the message</returns>
        protected override string Send(string message, out AnalyticsResult errorcode)
        {
            string response = null;
            errorcode = NamedPipeExceptionBubbler(AnalyticsResult.Success, () =>
                {
                    // When there is no connected client, nothing is written, and the null response
                    // still goes to MessageToStatusCode.
                    if (namedPipeClient != null && namedPipeClient.IsConnected)
                    {
                        // UTF-16 little-endian, two bytes per char, so 10 chars become 20 bytes.
                        // ReadMessage decodes replies the same way.
                        byte[] encoded = Encoding.Unicode.GetBytes(message);
                        namedPipeClient.Write(encoded, 0, encoded.Length);

                        response = ReadMessage();
                        LOG.Info(string.Concat("response: ", response));
                    }

                    return AnalyticsResultMethods.MessageToStatusCode(response);
                });

            // This is null when nothing was sent or an exception was caught.
            return response;
        }

        /// <summary>
        /// Closes the emitter; releases internal resources
        /// </summary>
        /// <returns>the result of closing</returns>
        protected override AnalyticsResult Close()
        {
            if (namedPipeClient != null)
            {
                namedPipeClient.Dispose();
                namedPipeClient = null;
            }
            return AnalyticsResult.Success;
        }

        private string ReadMessage()
        {
            StringBuilder responseBuilder = new StringBuilder();
            string currentPart = string.Empty;
            byte[] buffer = new byte[1024];
            do
            {
                // One reply may span several reads. The buffer size is even, so a 2-byte UTF-16
                // unit is never split across reads. For example, a 3000-byte reply is read as 1024
                // + 1024 + 952 bytes.
                int length = namedPipeClient.Read(buffer, 0, buffer.Length);
                currentPart = Encoding.Unicode.GetString(buffer, 0, length);
                responseBuilder.Append(currentPart);
            }
            while (!namedPipeClient.IsMessageComplete);

            return responseBuilder.ToString();
        }

        /// <summary>
        /// Runs func and turns any exception into a result code. The inner catch only logs and
        /// rethrows, so the outer catches do the mapping. The filtered IOException catch has to
        /// stay above the plain IOException catch, or it would never be reached.
        /// </summary>
        private AnalyticsResult NamedPipeExceptionBubbler(AnalyticsResult defaultResult, Func<AnalyticsResult> func)
        {
            AnalyticsResult result = defaultResult;
            try
            {
                try
                {
                    result = func();
                }
                catch (Exception e)
                {
                    System.Diagnostics.StackTrace st = new System.Diagnostics.StackTrace(e, false);
                    string funcName = st.GetFrames()[1].GetMethod().Name;
                    LOG.Warn(string.Format("Exception in NamedPipeDataEmitter::{0}: {1}", funcName, e));
                    throw e;
                }
            }
            catch (TimeoutException)
            {
                result = AnalyticsResult.TAClientNotRunning;
            }
            catch (IOException e) when (e.Message.Contains("The semaphore timeout period has expired."))
            {
                result = AnalyticsResult.MaxNumberOfClientConnectionsReached;
            }
            catch (IOException)
            {
                result = AnalyticsResult.NamedPipeBroken;
            }
            catch (Exception)
            {
                result = AnalyticsResult.GenericError;
            }

            return result;
        }
    }
}
