/*
 * Turns an exception into an AnalyticsResult code and logs it at error level, along with the
 * method found one frame up the exception's stack trace. The type tests run top to bottom and the
 * first match wins. An exception that matches more than one branch gets the earliest code, and
 * anything unmatched becomes GenericError.
 */
using System;
using System.Diagnostics;
using IXVEVO.Analytics.Emitters;
using log4net;

namespace IXVEVO.Analytics.Exceptions
{
    internal static class ExceptionToErrorCode
    {
        private static ILog LOG = LogManager.GetLogger(typeof(ExceptionToErrorCode));
        public static AnalyticsResult Map(Exception e)
        {
            // Frame 0 is where the exception was thrown and frame 1 is the next method out. An
            // exception thrown and caught in one method, or never thrown at all (null frames),
            // logs as "unknown method".
            StackTrace st = new StackTrace(e, fNeedFileInfo: false);
            var frames = st.GetFrames();
            var callingMethod = frames != null && frames.Length > 1 ? frames[1].GetMethod().ToString() : "unknown method";

            if (e is StringTypeNotSpecifiedException)
            {
                LOG.Error($"{e} String type not specified error in {callingMethod}");
                return AnalyticsResult.StringTypeNotSpecified;
            }
            else if (e is StringTypeInvalidException)
            {
                LOG.Error($"{e} String type invalid error in {callingMethod}");
                return AnalyticsResult.StringTypeInvalid;
            }
            else if (e is StringTooLongException)
            {
                LOG.Error($"{e} String too long error in {callingMethod}");
                return AnalyticsResult.StringTooLong;
            }
            else if (e is EnumTooLongException)
            {
                LOG.Error($"{e} Enum too long error in {callingMethod}");
                return AnalyticsResult.EnumTooLong;
            }
            else if (e is ArgumentException)
            {
                LOG.Error($"{e} Argument error in {callingMethod}");
                return AnalyticsResult.ArgumentError;
            }

            LOG.Error($"{e} Unknown error in {callingMethod}");
            return AnalyticsResult.GenericError;
        }
    }
}
