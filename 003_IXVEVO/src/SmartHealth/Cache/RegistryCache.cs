/*
 * Reads and writes single string values in the Windows registry. The key path, value name and
 * value come from a RegistryObject passed as object. Each failure is logged and swallowed,
 * including an argument that is not a RegistryObject: writes do nothing and reads return null.
 */
using log4net;
using System;
using System.Linq;
using Microsoft.Win32;

namespace IXVEVO.SmartHealth.Cache
{
    class RegistryCache : ICache
    {
        private static readonly log4net.ILog LOG = log4net.LogManager.GetLogger(typeof(RegistryCache));

        public void WriteToCache(object data)
        {
            try
            {
                var regObj = (RegistryObject)data;
                StoreInRegistry(regObj.KeyName, regObj.ValueName, regObj.Value);
                LOG.Debug("Cached " + regObj.Value);
            }
            catch (Exception ex)
            {
                LOG.Error("Error occured while writing to registry: " + ex.Message);
            }
        }

        public void ClearCache()
        {
        }

        /// <summary>
        /// Returns the stored value as text. It returns null when the key or value name is missing,
        /// when the key path has no valid root, or when data is not a RegistryObject.
        /// </summary>
        public string ReadFromCache(object data)
        {
            try
            {
                var regObj = (RegistryObject)data;
                return ReadFromRegistry(regObj.KeyName, regObj.ValueName);
            }
            catch (Exception ex)
            {
                LOG.Error("Error occured while reading from registry: " + ex.Message);
                return null;
            }
        }

        void StoreInRegistry(string keyName, string valueName, string value)
        {
            try
            {
                // Registry.SetValue creates the key if it does not exist and stores a string as
                // REG_SZ.
                Registry.SetValue(keyName, valueName, value);
            }
            catch (Exception ex)
            {
                LOG.Debug("Exception occured when caching " + value);
                LOG.Error("Exception message: " + ex.Message);
                return;
            }
        }

        string ReadFromRegistry(string keyName, string valueName)
        {
            try
            {
                // With null as the default, a missing value name comes back null, just as a
                // missing key does.
                object objVal = Registry.GetValue(keyName, valueName, null);
                if (objVal != null)
                    return objVal.ToString();
                else
                    return null;
            }
            catch (Exception ex)
            {
                LOG.Error("Error occured while reading to registry: " + ex.Message);
                return null;
            }
        }
    }
}
