using Microsoft.Win32;

namespace IXVEVO.SmartHealthLib.Utils
{
    /// <summary>
    /// Registry reads for device settings and test overrides.
    /// </summary>
    internal static class RegistryUtils
    {
        /// <summary>
        /// The value as a string, or null when the key or value is missing.
        /// </summary>
        public static string ReadValue(RegistryKey baseKey, string subKeyPath, string valueName)
        {
            using (RegistryKey key = baseKey.OpenSubKey(subKeyPath))
            {
                return key?.GetValue(valueName)?.ToString();
            }
        }

        /// <summary>
        /// Read in the view matching the OS bitness; defaultValue when missing.
        /// </summary>
        public static T ReadValue<T>(RegistryHive registryHive, string subKeyPath, string valueName, T defaultValue = default)
        {
            return IXVEVO.NetworkProxy.Utils.RegistryUtils.ReadValue(registryHive, subKeyPath, valueName, defaultValue);
        }
    }
}
