using System;
using System.Linq;

namespace IXVEVO.SmartHealthLib.SMBios
{
    /// <summary>
    /// Parses the SMBIOS OEM Strings structure, type 11.
    /// </summary>
    internal class OEMStrings : SMBiosTable
    {
        private const byte OEMStringsCount = 0x4;
        private const byte OEMStringsFinalindex = 0x5;

        private string[] strings;

        public UInt32 Count { get; }

        public string BuildId { get; }

        public OEMStrings(byte[] tableData, SMBiosTableIndex tableIndex)
        {
            // Byte 4 of the structure holds the string count and the strings start at byte 5.
            Count = GetByte(tableData, tableIndex, OEMStringsCount);
            strings = GetUnformattedStrings(tableData, tableIndex, OEMStringsFinalindex, Count);
            // Stays null if no string contains "BUILDID" or if no strings were read. For example,
            // "X#BUILDID#1234;" gives "1234".
            BuildId = strings?.Where(s => s.Contains("BUILDID")).FirstOrDefault()?.Split(new[] { '#' }, StringSplitOptions.RemoveEmptyEntries).Last().Replace(";", "");
        }
    }
}
