using Microsoft.Win32;

namespace IXVEVO.SmartHealthLib.Utils
{
    /// <summary>
    /// Records in the service's registry key whether its operations are paused and why, so the
    /// installer, the service and its other processes agree on it.
    /// </summary>
    internal static class OperationUtils
    {
        private static readonly log4net.ILog LOG = log4net.LogManager.GetLogger(typeof(OperationUtils));
        private const string OperationStatusValue = "OperationStatus";

        public enum OperationStatus
        {
            IMAGING_OR_OOBE_IN_PROGRESS,
            QUIET_PERIOD
        }

        public static void DisableOperations(OperationStatus reason)
        {
            LOG.Info($"Operations disabled: {reason}");
            Registry.SetValue(Constants.SERVICES_SCAN_KEYPATH, OperationStatusValue, reason.ToString());
        }

        public static void EnableOperations()
        {
            LOG.Info("Operations enabled");
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(Constants.SHSoftwareHKLMSubKey, true))
            {
                key?.DeleteValue(OperationStatusValue, false);
            }
        }
    }
}
