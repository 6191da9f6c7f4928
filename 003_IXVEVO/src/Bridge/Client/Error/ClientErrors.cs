/*
 * Defines the client-side error codes and their texts: each code is built by
 * ErrorParser.ClientApplicationErrorCode and paired with a message in Errors, which RpcErrorHelper
 * and RpcClient read.
 */
using System;
using System.Collections.Generic;

namespace Ixvevo.Bridge.Client.Error
{
    internal sealed class ClientErrors
    {
        /// <summary>
        /// Zero means success; every status check in the client compares against this value.
        /// </summary>
        public const int HpHsaSuccess = 0;
        public const string ResultEmptyErrorMessage = "result message is empty";
        public const string ResultDeserializeErrorMessage = "unable to deserialize result object";
        public const string ResultBadFormatMessage = "unable to retrieve result not formatted correctly";
        public const string JsonEmptyMessage = "json cannot be empty";

        //Ensure all the errors are mapped in Errors dictionary for telemetry purposes
        public static int NullParameter = ErrorParser.ClientApplicationErrorCode(1);
        /// <summary>
        /// Each code ORs the client mask 0xA0000000 with its number, so 2 becomes 0xA0000002, which
        /// is negative as an int.
        /// </summary>
        public static int ConnectionNotOpen = ErrorParser.ClientApplicationErrorCode(2);
        public static int OutOfMemory = ErrorParser.ClientApplicationErrorCode(3);
        public static int ExceptionMakingNativeCall = ErrorParser.ClientApplicationErrorCode(4);

        /// <summary>
        /// Static initializers run in textual order, so the codes above are set before this table
        /// is built. A duplicate code would make the initializer's Add throw during type
        /// initialization.
        /// </summary>
        public static readonly Dictionary<int, string> Errors = new Dictionary<int, string>()
        {
            { NullParameter, "RpcClient.ExecuteCommand - serviceProvider or message was null" },
            { ConnectionNotOpen, "RpcClient.ExecuteCommand - Tried to send message when connection was closed" },
            { OutOfMemory, "Client failed to allocate unmanaged memory" },
            { ExceptionMakingNativeCall, "Exception thrown in RpcClient.ExecuteCommand" },
        };
    }
}
