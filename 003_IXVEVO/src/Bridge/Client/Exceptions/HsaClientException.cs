using System;

namespace Ixvevo.Bridge.Client.Exceptions
{
    /// <summary>
    /// Common exceptions for Client library code
    /// </summary>
    internal class HsaClientException : Exception
    {
        /// <summary>
        /// A consistent error message for general connection errors
        /// </summary>
        public const string ClientConnectionErrorMessage = "Unable to connect to Server";

        /// <summary>
        /// Standard constructor for an HsaClientException
        /// </summary>
        public HsaClientException(string message) : base(message) { }

        /// <summary>
        /// Constructor with inner exception
        /// </summary>
        public HsaClientException(string message, Exception innerException) : base(message, innerException) { }

        /// <summary>
        /// Constructor that includes a custom HResult code and optionally,
        /// a custom message. The default message is set to the consistent message,
        /// to improve centralization.
        /// </summary>
        public HsaClientException(int hResult, string message = ClientConnectionErrorMessage) : base(message)
        {
            // Base Exception's HResult setter is protected, so it is set here for callers to read
            // back. Passing only a code gives "Unable to connect to Server" as the message.
            HResult = hResult;
        }
    }
}
