/*
 * Defines the service host error codes, each made by ErrorParser.ServiceHostApplicationErrorCode,
 * and their texts in Errors. RpcErrorHelper consults that table for codes whose top four bits are
 * 0x6.
 */
using System.Collections.Generic;

namespace Ixvevo.Bridge.Client.Error
{
    internal class ServiceHostErrors
    {
        //Ensure all the errors are mapped in Errors dictionary for telemetry purposes
        public static int HpServiceHostNullParam = ErrorParser.ServiceHostApplicationErrorCode(1);
        /// <summary>
        /// Example: the host mask 0x60000000 ORed with 2 gives 0x60000002; the low 28 bits hold the
        /// number.
        /// </summary>
        public static int HPServiceHostNotReady = ErrorParser.ServiceHostApplicationErrorCode(2);
        public static int HpServiceHostErrorStartingSession = ErrorParser.ServiceHostApplicationErrorCode(3);
        public static int HpServiceHostModuleIsNull = ErrorParser.ServiceHostApplicationErrorCode(4);
        public static int HpServiceHostInvalidModuleName = ErrorParser.ServiceHostApplicationErrorCode(5);
        public static int HpServiceHostUnableToLoadModule = ErrorParser.ServiceHostApplicationErrorCode(6);

        /// <summary>
        /// This table is built after the code fields because static initializers run in order.
        /// Every code must be distinct, or the initializer's Add throws at type initialization.
        /// </summary>
        public static readonly Dictionary<int, string> Errors = new Dictionary<int, string>()
        {
            { HpServiceHostNullParam, "Service host received invalid null parameter" },
            { HPServiceHostNotReady, "The service host is not ready" },
            { HpServiceHostErrorStartingSession, "An error occured when trying to start the client session" },
            { HpServiceHostModuleIsNull, "The specified service module has been destroyed" },
            { HpServiceHostInvalidModuleName, "The specified service module name is invalid" },
            { HpServiceHostUnableToLoadModule, "The specified service module failed to load" },
        };
    }
}
