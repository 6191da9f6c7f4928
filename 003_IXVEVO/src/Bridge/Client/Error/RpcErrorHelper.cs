/*
 * Turns a status code into display text. GetMessageForStatus asks ErrorParser for the origin,
 * which it reads from the top four bits. It then returns fixed text or looks the code up in a
 * dictionary, so UtilHelper can put readable messages into exceptions.
 */
using System.Collections.Generic;

namespace Ixvevo.Bridge.Client.Error
{
    /// <summary>
    /// Maps a status code to display text by its origin. Service codes are looked up in the
    /// dictionary passed in, service host codes in ServiceHostErrors and client codes in
    /// ClientErrors.
    /// </summary>
    internal class RpcErrorHelper
    {
        /// <summary>
        /// This is null when the parameterless constructor is used. In that case every service code
        /// maps to the unknown-code text.
        /// </summary>
        private Dictionary<int, string> serviceErrors;

        public const string Success = "Success";
        public const string SystemError = "System Error: Refer to MSDN";
        public const string UnknownApplicationError = "Unknown application error code";

        public RpcErrorHelper()
        {
            this.serviceErrors = null;
        }

        public RpcErrorHelper(Dictionary<int, string> serviceErrors)
        {
            this.serviceErrors = serviceErrors;
        }

        public string GetMessageForStatus(int status)
        {
            string errorMessage = null;
            ErrorOrigin errorOrigin = ErrorParser.GetErrorOrigin(status);

            switch (errorOrigin)
            {
                case ErrorOrigin.Client:
                    // Example: ClientErrors.ConnectionNotOpen, 0xA0000002, has the top nibble 0xA,
                    // takes this branch and finds its text. A client code missing from the table
                    // gets the unknown text.
                    if (!Error.ClientErrors.Errors.TryGetValue(status, out errorMessage))
                    {
                        errorMessage = RpcErrorHelper.UnknownApplicationError;
                    }
                    break;
                case ErrorOrigin.Service:
                    if (this.serviceErrors == null || !this.serviceErrors.TryGetValue(status, out errorMessage))
                    {
                        errorMessage = RpcErrorHelper.UnknownApplicationError;
                    }
                    break;
                case ErrorOrigin.ServiceHost:
                    if (!Error.ServiceHostErrors.Errors.TryGetValue(status, out errorMessage))
                    {
                        errorMessage = RpcErrorHelper.UnknownApplicationError;
                    }
                    break;
                case ErrorOrigin.System:
                    // Nonzero codes without bit 29 set get only this generic text.
                    errorMessage = RpcErrorHelper.SystemError;
                    break;
                case ErrorOrigin.NoError:
                    errorMessage = RpcErrorHelper.Success;
                    break;
                case ErrorOrigin.Unknown:
                    errorMessage = RpcErrorHelper.UnknownApplicationError;
                    break;
                // Any other origin value leaves the message null.
                default:
                    break;
            }

            return errorMessage;
        }
    }
}
