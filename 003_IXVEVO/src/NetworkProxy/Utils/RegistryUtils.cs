/*
 * Opens registry keys and reads their values. By default it uses a view chosen once in the static
 * constructor: Registry64 when DeviceUtils.Is64BitOperatingSystem is true and Registry32
 * otherwise. Registry64 reaches the 64-bit view even from a 32-bit process. The overloads without
 * a view pass this default on to the overloads that take one. OpenRegistry returns null when
 * something goes wrong, and ReadValue then returns the caller's default.
 */
using System;
using Microsoft.Win32;
using IXVEVO.Utils;

namespace IXVEVO.NetworkProxy.Utils
{
    internal static class RegistryUtils
    {
        private static readonly log4net.ILog Log = LogHelper.GetLogger(typeof(RegistryUtils));

        private static readonly RegistryView _defaultRegistryView;


        static RegistryUtils()
        {
            if (DeviceUtils.Is64BitOperatingSystem)
            {
                _defaultRegistryView = RegistryView.Registry64;
            }
            else
            {
                _defaultRegistryView = RegistryView.Registry32;
            }
        }

        public static RegistryKey OpenRegistry(RegistryHive registryHive, string name)
        {
            return OpenRegistry(registryHive, _defaultRegistryView, name);
        }

        public static RegistryKey OpenRegistry(RegistryHive registryHive, RegistryView registryView, string name, bool writable = false)
        {
            RegistryKey localMachine = null;
            try
            {

                localMachine = RegistryKey.OpenBaseKey(registryHive, registryView);
                // OpenSubKey returns null for a path that does not exist, so callers get null both
                // for a missing key and for a logged exception.
                localMachine = localMachine.OpenSubKey(name, writable);
            }
            catch (Exception exc)
            {
                Log.Error(exc.Message);
            }

            return localMachine;
        }

        public static T ReadValue<T>(RegistryHive registryHive, string registryPath, string key, T defaultValue = default)
        {
            return ReadValue(registryHive, _defaultRegistryView, registryPath, key, defaultValue);
        }

        /// <summary>
        /// The caller must pass a type that matches the stored value. A REG_DWORD value comes back
        /// as int, so ReadValue&lt;int&gt; works while ReadValue&lt;long&gt; throws
        /// InvalidCastException, and this method does not catch it.
        /// </summary>
        public static T ReadValue<T>(RegistryHive registryHive, RegistryView registryView, string registryPath, string key, T defaultValue = default)
        {
            var regPath = OpenRegistry(registryHive, registryView, registryPath, false);

            if (regPath != null)
            {
                using (regPath)
                    return (T)regPath.GetValue(key, defaultValue);
            }

            return defaultValue;
        }
    }
}
