namespace IXVEVO.SmartHealthLib.Utils
{
    /// <summary>
    /// Writes a line to the service log for callers that keep no logger of their own.
    /// </summary>
    internal static class LogWrapper
    {
        private static readonly log4net.ILog LOG = log4net.LogManager.GetLogger(typeof(LogWrapper));

        public static void WriteLog(string message)
        {
            LOG.Debug(message);
        }
    }
}
