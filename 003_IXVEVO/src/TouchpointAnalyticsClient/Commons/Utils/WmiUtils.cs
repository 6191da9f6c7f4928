using System;
using System.Management;



using System.Collections.Generic;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Utils
{
    /// <summary>
    /// Utility class for WMI
    /// </summary>
    class WmiUtils
    {
        /// <summary>
        /// Returns the single value for a property of an instance in a given management class path
        /// </summary>
        public static T GetSingleWmiValue<T>(string managementClassPath, string property)
        {
            // Every other failure inside this try is swallowed by the empty catch, and the caller
            // gets the "Management path not found" exception thrown at the end; the
            // ArgumentException thrown for a missing property reaches the caller as it is.
            try
            {
                using (ManagementClass managementClass = new ManagementClass(managementClassPath))
                {
                    using (ManagementObjectCollection managementObjects = managementClass.GetInstances())
                    {
                        // With no instances the code skips to the final throw, so an empty class
                        // is reported as a missing path rather than returning default(T).
                        if (managementObjects.Count != 0)
                        {
                            // there can be multiple instances of a resource (typically non-physical resources) but we can typically rely on the first instance returned
                            T result = default(T);
                            foreach (ManagementObject managementObject in managementObjects)
                            {
                                try
                                {
                                    // Only the first instance is read. A null property value
                                    // converts to null for reference types, but makes
                                    // Convert.ChangeType throw for value types.
                                    result = (T)Convert.ChangeType(managementObject[property], typeof(T));
                                    break;
                                }
                                catch
                                {
                                    throw new ArgumentException(string.Format("Property '{0}' not found in path '{1}'!", property, managementClassPath));
                                }
                            }
                            // Enumerates the collection again so that every returned object is
                            // released, not only the one read.
                            foreach (ManagementObject managementObject in managementObjects)
                                using (managementObject)
                                    managementObject?.Dispose();
                            return result;
                        }
                    }
                }
            }
            catch (ArgumentException) { throw; }
            catch { }
            throw new ArgumentException(string.Format("Management path '{0}' not found!", managementClassPath));
        }

        /// <summary>
        /// Returns the single value int array for a property of an instance in a given management class path
        /// </summary>
        public static List<int> GetSingleWmiValueIntArray(string managementClassPath, string property)
        {
            try
            {
                using (ManagementClass managementClass = new ManagementClass(managementClassPath))
                {
                    using (ManagementObjectCollection managementObjects = managementClass.GetInstances())
                    {
                        if (managementObjects.Count != 0)
                        {
                            // there can be multiple instances of a resource (typically non-physical resources) but we can typically rely on the first instance returned
                            List<int> result = new List<int>();
                            foreach (ManagementObject managementObject in managementObjects)
                            {
                                try
                                {
                                    // The property must hold a uint16 array. Any other type or a
                                    // null value throws and ends in the property-not-found exception.
                                    foreach (var item in (UInt16[])managementObject[property])
                                    {
                                        result.Add(item);
                                    }
                                    break;
                                }
                                catch
                                {
                                    throw new ArgumentException(string.Format("Property '{0}' not found in path '{1}'!", property, managementClassPath));
                                }
                            }
                            foreach (ManagementObject managementObject in managementObjects)
                                using (managementObject)
                                    managementObject?.Dispose();
                            return result;
                        }
                    }
                }
            }
            catch (ArgumentException) { throw; }
            catch { }
            throw new ArgumentException(string.Format("Management path '{0}' not found!", managementClassPath));
        }

        /// <summary>
        /// Returns the single value for a property of an instance of given name in a given management class path
        /// </summary>
        public static T GetWmiInstancePropertyWithName<T>(string managementClassPath, string nameFilter, string property)
        {
            try
            {
                // The path must look like "scope:ClassName". The part before the colon is the WMI
                // scope and the part after is the class queried. Without a colon, indexing [1]
                // throws and the caller sees the path-not-found exception.
                string[] pathComponents = managementClassPath.Split(':');
                // Backslashes and single quotes are escaped for the WQL string literal, so a\b'c
                // becomes a\\b\'c. A null filter matches Name=''.
                string escapedName = (nameFilter ?? string.Empty).Replace("\\", "\\\\").Replace("'", "\\'");
                string query = "SELECT * FROM " + pathComponents[1] + " WHERE Name='" + escapedName + "'";
                using (ManagementObjectSearcher managementSearcher = new ManagementObjectSearcher(pathComponents[0], query))
                {
                    using (ManagementObjectCollection managementObjects = managementSearcher.Get())
                    {
                        // there can be multiple instances of a resource (typically non-physical resources) but we can typically rely on the first instance returned
                        T result = default(T);
                        // There is no Count check here. When no instance matches, the loop never
                        // runs and default(T) is returned instead of throwing.
                        foreach (ManagementObject managementObject in managementObjects)
                        {
                            try
                            {
                                result = (T)Convert.ChangeType(managementObject[property], typeof(T));
                                break;
                            }
                            catch (Exception)
                            {
                                throw new ArgumentException(string.Format("Property '{0}' not found in path '{1}'!", property, managementClassPath));
                            }
                        }
                        foreach (ManagementObject managementObject in managementObjects)
                            using (managementObject)
                                managementObject?.Dispose();
                        return result;
                    }
                }
            }
            catch (ArgumentException) { throw; }
            catch { }
            throw new ArgumentException(string.Format("Management path '{0}' not found!", managementClassPath));
        }

    }
}
