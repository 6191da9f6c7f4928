using System;

namespace IXVEVO.SmartHealthLib.SMBios
{
    /// <summary>
    /// Holds the SMBIOS type 1 fields. A property stays null when the structure or its string is
    /// missing.
    /// </summary>
    internal class SystemInfo : SMBiosTable
    {
        const byte SystemInfoManufacturerIndex = 0x4;
        const byte SystemInfoProductNameIndex = 0x5;
        const byte SystemInfoVersionIndex = 0x6;
        const byte SystemInfoSerialNumberIndex = 0x7;
        /// <summary>
        /// The UUID is 16 raw bytes starting at offset 8, not a string number.
        /// </summary>
        const byte SystemInfoUuidIndex = 0x8;
        /// <summary>
        /// SKU and Family sit at offsets 0x19 and 0x1A, past the older short structure. A table
        /// shorter than that has neither, and they stay null like the UUID of a table that ends
        /// before it.
        /// </summary>
        const byte SystemInfoSkuNumberIndex = 0x19;
        const byte SystemInfoFamilyIndex = 0x1A;

        public String Manufacturer { get; }
        public String ProductName { get; }
        public String Version { get; }
        public String SerialNumber { get; }
        public String Uuid { get; }
        public String SkuNumber { get; }
        public String Family { get; }

        public SystemInfo(Byte[] tableData, SMBiosTableIndex tableIndex)
        {
            Manufacturer = GetString(tableData, tableIndex, SystemInfoManufacturerIndex);
            ProductName = GetString(tableData, tableIndex, SystemInfoProductNameIndex);
            Version = GetString(tableData, tableIndex, SystemInfoVersionIndex);
            SerialNumber = GetString(tableData, tableIndex, SystemInfoSerialNumberIndex);
            Uuid = tableIndex?.Length >= SystemInfoUuidIndex + 16 ? GetUuid(tableData, tableIndex, SystemInfoUuidIndex) : null;
            SkuNumber = tableIndex?.Length > SystemInfoSkuNumberIndex ? GetString(tableData, tableIndex, SystemInfoSkuNumberIndex) : null;
            Family = tableIndex?.Length > SystemInfoFamilyIndex ? GetString(tableData, tableIndex, SystemInfoFamilyIndex) : null;
        }
    }
}
