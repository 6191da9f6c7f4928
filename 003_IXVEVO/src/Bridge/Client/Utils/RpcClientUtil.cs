/*
 * Runs one command on a shared RpcClient and returns the typed value stored under a JSON property
 * of the response. It opens the connection, which does nothing if the connection is already open,
 * then runs the command asynchronously and hands a successful response to
 * JsonUtils.GetResultFromResponse. The failures it detects itself are turned into an
 * HsaClientException and thrown at the end.
 */
using System;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Ixvevo.Bridge.Logging;
using Ixvevo.Bridge.Client.Error;
using IXVEVO.Hsa.Models;
using IXVEVO.Hsa.Helpers;
using Ixvevo.Bridge.Client.Exceptions;

namespace Ixvevo.Bridge.Client.Utils
{
    internal class RpcClientUtil
    {
        public static async Task<T> RunCustomCapabilityCommandAsync<T>(RpcClient client, UtilHelper utilHelper, IHsaEventSource logger, string serviceName, string message, uint command, string resultJsonName)
        {
            T result = default(T);
            string methodName = "RunCustomCapabilityCommandAsync";
            HsaClientException exception = null;

            if (client != null)
            {
                if (utilHelper != null)
                {
                    // Open connection to service host
                    int clientStatus = client.OpenConnection();

                    // A failed open skips the command. After a successful open the connection
                    // stays open for later calls on the shared client.
                    if (clientStatus == ClientErrors.HpHsaSuccess)
                    {
                        RpcClientResult clientResult = await client.ExecuteCommandAsync(serviceName, command, message);

                        if (clientResult.Status == ClientErrors.HpHsaSuccess)
                        {
                            // Exceptions from parsing propagate directly rather than through the
                            // exception variable.
                            result = JsonUtils.GetResultFromResponse<T>(logger, methodName, clientResult, resultJsonName);
                        }
                        else
                        {
                            // Example: status 0xA0000002 maps to the ClientErrors text for a
                            // closed connection, and that status also becomes the exception's
                            // code.
                            string methodMessage = utilHelper.GetErrorText(clientResult.Status);
                            exception = utilHelper.GenerateException(methodName, methodMessage, null, clientResult.Status, System.Diagnostics.Tracing.EventLevel.Warning);
                        }

                    }
                    else
                    {
                        // With a null message and a nonzero code, GenerateExceptionStatic uses
                        // HsaClientException.ClientConnectionErrorMessage.
                        exception = utilHelper.GenerateException(methodName, null, null, clientStatus, System.Diagnostics.Tracing.EventLevel.Error);
                    }

                }
                else
                {
                    ArgumentNullException argumentNullException = new ArgumentNullException("utilHelper");
                    // The static form is used because there is no helper instance to log through,
                    // so this path writes no log entry; the null client path works the same way.
                    exception = UtilHelper.GenerateExceptionStatic(methodName, argumentNullException.Message, argumentNullException, 0, System.Diagnostics.Tracing.EventLevel.Warning);
                }
            }
            else
            {
                ArgumentNullException argumentNullException = new ArgumentNullException("client");
                exception = UtilHelper.GenerateExceptionStatic(methodName, argumentNullException.Message, argumentNullException, 0, System.Diagnostics.Tracing.EventLevel.Warning);
            }

            if (exception != null)
            {
                throw exception;
            }

            return result;
        }

        /// <summary>
        /// Reads the value stored under RpcClientConstants.ResultJsonName.
        /// </summary>
        public static async Task<T> RunCustomCapabilityCommandAsync<T>(RpcClient client, UtilHelper utilHelper, IHsaEventSource logger, string serviceName, string message, uint command)
        {
            return await RpcClientUtil.RunCustomCapabilityCommandAsync<T>(client, utilHelper, logger, serviceName, message, command, RpcClientConstants.ResultJsonName);
        }
    }
}
