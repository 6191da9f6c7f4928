/*
 * Location and header of one SMBIOS structure within the table bytes.
 */
using System;

namespace IXVEVO.SmartHealthLib.SMBios
{
    internal class SMBiosTableIndex
    {
        public Byte Type;
        public Byte Length;
        public UInt16 Handle;
        public UInt32 StartIndex;
    }
}
