// Stand-in for the WinRT Windows.System.Profile.SystemManufacturers.SystemSupportInfo
// (LocalDeviceInfo: SystemManufacturer, SystemProductName, SystemSku). It answers from the WMI
// class Win32_ComputerSystem, as Windows does, through System.Management (served off Windows by
// the WMI stand-in's device file).
using System;
using System.Management;

namespace Windows.System.Profile.SystemManufacturers
{
    public static class SystemSupportInfo
    {
        public static SystemSupportDeviceInfo LocalDeviceInfo => new SystemSupportDeviceInfo();
    }

    public sealed class SystemSupportDeviceInfo
    {
        public string SystemManufacturer => ComputerSystem("Manufacturer");

        public string SystemProductName => ComputerSystem("Model");

        public string SystemSku => ComputerSystem("SystemSKUNumber");

        // An empty string when the class, its instance or the property is missing, as WinRT gives.
        private static string ComputerSystem(string property)
        {
            using (var searcher = new ManagementObjectSearcher("root\\CIMV2", "SELECT " + property + " FROM Win32_ComputerSystem"))
            using (var results = searcher.Get())
            {
                foreach (ManagementBaseObject item in results)
                {
                    using (item)
                    {
                        return Convert.ToString(item[property]) ?? string.Empty;
                    }
                }
            }
            return string.Empty;
        }
    }
}
