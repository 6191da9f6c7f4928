namespace Ixvevo.Bridge.Client.Error
{
    /// <summary>
    /// A status code uses its top four bits for the origin and the low 28 bits for a code within
    /// that origin. Zero always means success.
    /// </summary>
    internal class ErrorParser
    {

        //
        // Application Error Code Bit Masks
        // Error codes will follow the form oomxxx for a bit mask
        // where oo is the origin of the error
        // m is lowest value and optionally reserved as a namespace specifier 
        // xxx is the specific error code
        // Use this in conjunction with ApplicationErrorCode() to generate unique app error codes
        //

        //
        // Source Bit Masks
        //Mask all code origins to include one masks to compare origin against
        public const uint HpServiceErrorCodeBitMask = (1 << 29);  //0010 0000 0000 0000 0000 0000 0000 0000
        public const uint HpServiceHostErrorCodeBitMask = (1 << 29) + (1 << 30);  //0110 0000 0000 0000 0000 0000 0000 0000
        public const uint HpClientErrorCodeBitMask = (1u << 29) + (1u << 31);  //1010 0000 0000 0000 0000 0000 0000 0000
        /// <summary>
        /// 0x0FFFFFFF. Only the low 28 bits of a code survive in a generated error code.
        /// </summary>
        public const uint HsaReservedBitMask = (1 << 28) - 1; //0000 1111 1111 1111 1111 1111 1111 111

        public const uint ApplicationErrorCodeBitMask = HpServiceErrorCodeBitMask;

        public const int HpHsaSuccess = 0;

        private ErrorParser() {}

        //
        // ErrorParser helpers
        //

        // Is error code an application specific error
        public static bool IsApplicationErrorCode(int status)
        {
            // Any non-zero code with bit 29 set counts as an application error, whether it comes
            // from the service, the service host or the client.
            return ((status != HpHsaSuccess) && (status & HpServiceErrorCodeBitMask) != 0);
        }

        // Is error code a system error
        public static bool IsSystemErrorCode(int status)
        {
            return ((status != HpHsaSuccess) && (status & HpServiceErrorCodeBitMask) == 0);
        }
        //
        // Custom Error generators
        //

        // Generates an application client error code
        public static int ClientApplicationErrorCode(int status)
        {
            return ErrorParser.ApplicationErrorCode(status, HpClientErrorCodeBitMask);
        }

        // Generates an application Service error code
        public static int ServiceApplicationErrorCode(int status)
        {
            return ErrorParser.ApplicationErrorCode(status, HpServiceErrorCodeBitMask);
        }

        // Generates an application Service Host error code
        public static int ServiceHostApplicationErrorCode(int status)
        {
            return ErrorParser.ApplicationErrorCode(status, HpServiceHostErrorCodeBitMask);
        }

        public static ErrorOrigin GetErrorOrigin(int status)
        {
            ErrorOrigin errorOrigin = ErrorOrigin.NoError;
            // The mask is built as a long so that the sign bit does not spread. Only bits 28
            // through 31 of the code are kept.
            long maskedStatus = status & ((long)1 << 28 | (long)1 << 29 | (long)1 << 30 | (long)1 << 31); // 1111 0000 0000 0000 0000 0000 0000 0000

            //
            // Check the error type
            //
            if (maskedStatus == HpServiceErrorCodeBitMask)
            {
                errorOrigin = ErrorOrigin.Service;
            }
            else if (maskedStatus == HpServiceHostErrorCodeBitMask)
            {
                errorOrigin = ErrorOrigin.ServiceHost;
            }
            else if (maskedStatus == HpClientErrorCodeBitMask)
            {
                // Client codes set bit 31, so they are negative as int. Comparing against a long
                // of 0xA0000000 still matches, because the AND with the positive long mask drops
                // the sign extension.
                errorOrigin = ErrorOrigin.Client;
            }
            else
            {
                // Codes with bit 28 set fall through to here. They count as system or unknown
                // depending on bit 29.
                if (IsSystemErrorCode(status))
                {
                    errorOrigin = ErrorOrigin.System;
                }
                else if(IsApplicationErrorCode(status))
                {
                    errorOrigin = ErrorOrigin.Unknown;
                }
            }

            return errorOrigin;
        }

        private static int ApplicationErrorCode(int err, uint mask)
        {
            int rval = 0;

            if (err != HpHsaSuccess)
            {
                // Zero stays zero, so index 0 cannot produce an error code. For example, index 3
                // with the service host mask gives 0x60000003.
                rval = (int)(mask | (err & HsaReservedBitMask));
            }

            return rval;
        }
    }
}
