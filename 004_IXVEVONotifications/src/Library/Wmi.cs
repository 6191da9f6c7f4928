using System;
using System.Management;

namespace IXVEVO.Notifications.Library
{
    // This class simplifies the process of getting a single
    // value from a WMI Object.
    public static class Wmi
    {
        /// <summary>Returns a value from the WMI object residing at the given <paramref>managementClassPath</paramref>>. Attribute specified by <paramref>property</paramref>.</summary>
        /// <param name="managementClassPath">The Management path to get the value from.</param>
        /// <param name="property">The property name to retrieve the value from.</param>
        /// <returns>Requested value.</returns>
        /// <exception cref="ArgumentException">
        /// Thrown if the management path specified wasn't found.
        /// Thrown if the instance did not have an attribute that matched the <paramref>property</paramref>.
        /// </exception>
        public static T GetSingleValue<T>(string managementClassPath, string property)
        {
            using ManagementClass managementClass = new(managementClassPath);
            // Returns the value from the first instance only. This catch also swallows the inner
            // ArgumentException, so every failure, including a missing property or no instances,
            // surfaces as "Management path not found".
            try
            {
                using ManagementObjectCollection instances = managementClass.GetInstances();
                if (instances.Count != 0)
                {
                    foreach (ManagementObject instance in instances)
                    {
                        try
                        {
                            return (T)Convert.ChangeType(instance[property], typeof(T));
                        }
                        catch (Exception)
                        {

                            throw new ArgumentException(string.Format("Property '{0}' not found in path '{1}'!", property, managementClassPath));
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Eat exceptions and re-throw them as an argument exception.
            }

            throw new ArgumentException(string.Format("Management path '{0}' not found!", managementClassPath));

        }
    }
}
