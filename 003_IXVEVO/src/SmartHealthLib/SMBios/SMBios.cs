/*
 * Fetches the raw SMBIOS firmware table through GetSystemFirmwareTable, splits its structure area
 * into an ordered list of structure locations, and hands typed views the shared byte array. The
 * constructor must run both steps before any property is read. Each of the three properties builds
 * its view lazily from the first structure of the matching type and caches it. When a structure
 * type is absent, GetTable gives null and the view receives a null location.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Permissions;

namespace IXVEVO.SmartHealthLib.SMBios
{
    internal class SMBios
    {
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern int GetSystemFirmwareTable(int firmwareTableProviderSignature, int firmwareTableID, IntPtr firmwareTableBuffer, int bufferSize);



        /// <summary>
        /// Structure locations in table order, as produced by ParseSMBiosTables; null when the
        /// firmware table could not be read.
        /// </summary>
        List<SMBiosTableIndex> SMBiosTableList;

        /// <summary>
        /// SMBIOS structure type numbers that GetTable matches against SMBiosTableIndex.Type.
        /// </summary>
        private const byte SystemInfoType = 0x1;
        private const byte BaseBoardType = 0x2;
        private const byte OEMStringsType = 0xb;
        /// <summary>
        /// Copied from the firmware header by GetSMBiosTables; they stay 0 when the read returns
        /// early.
        /// </summary>
        public Byte SMBiosMajorVersion;
        public Byte SMBiosMinorVersion;

        /// <summary>
        /// Mirrors the header GetSystemFirmwareTable returns for the raw SMBIOS provider: four
        /// single bytes, a 32-bit length, then Length bytes of structures.
        /// </summary>
        private class RawBiosData
        {
            public Byte Used20CallingMethod;
            public Byte SMBiosMajorVersion;
            public Byte SMBiosMinorVersion;
            public Byte DmiRevision;
            public UInt32 Length;
            public Byte[] SmBiosTableData;
        }

        private RawBiosData _RawBiosData;

        private OEMStrings _OEMStrings;
        /// <summary>
        /// Built on first read and kept, so later reads return the same object without scanning the
        /// list again.
        /// </summary>
        public OEMStrings OEMStrings
        {
            get
            {
                if (_OEMStrings == null)
                {
                    UpdateOEMStrings();
                }
                return _OEMStrings;
            }
        }

        private SystemInfo _System;
        public SystemInfo System
        {
            get
            {
                if (_System == null)
                {
                    UpdateSystemInfo();
                }
                return _System;
            }
        }

        private BaseBoard _BaseBoard;
        public BaseBoard BaseBoard
        {
            get
            {
                if (_BaseBoard == null)
                {
                    UpdateBaseBoard();
                }
                return _BaseBoard;
            }
        }

        /// <summary>
        /// When GetSMBiosTables returns early, SMBiosTableList stays null and every GetTable call
        /// returns null.
        /// </summary>
        public SMBios()
        {
            GetSMBiosTables();
            if (_RawBiosData != null)
            {
                SMBiosTableList = ParseSMBiosTables(_RawBiosData.SmBiosTableData);
            }
        }


        /// <summary>
        /// Linear scan that returns the first structure of the given type; later structures of that
        /// type are ignored. Null when nothing matches or no list exists.
        /// </summary>
        private SMBiosTableIndex GetTable(Byte type)
        {
            if (SMBiosTableList == null)
            {
                return null;
            }

            foreach (SMBiosTableIndex indices in SMBiosTableList)
            {
                if (indices.Type == type)
                {
                    return indices;
                }
            }

            return null;
        }

        /// <summary>
        /// Like GetTable but collects every match: null when no list exists, an empty list when the
        /// type is absent.
        /// </summary>
        private List<SMBiosTableIndex> GetTables(Byte type)
        {
            if (SMBiosTableList == null)
            {
                return null;
            }

            List<SMBiosTableIndex> tables = new List<SMBiosTableIndex>();

            foreach (SMBiosTableIndex indices in SMBiosTableList)
            {
                if (indices.Type == type)
                {
                    tables.Add(indices);
                }
            }

            return tables;
        }

       
        [SecurityPermissionAttribute(SecurityAction.LinkDemand, UnmanagedCode = true)]
        private void GetSMBiosTables()
        {

           
            int RsmbSignature = BitConverter.ToInt32(new byte[] { 0x42, 0x4D, 0x53, 0x52 }, 0); // 'RSMB'
            int bufferSize;
            // Get the required buffer size.
            try
            {
                // The first call, with a zero pointer and size 0, only asks for the byte count
                // needed. The catch blocks return with _RawBiosData null when kernel32 or this
                // export cannot be loaded.
                bufferSize = GetSystemFirmwareTable(RsmbSignature, 0x0, IntPtr.Zero, 0);

            }
            catch (DllNotFoundException ex)
            {
                return;
            }
            catch (EntryPointNotFoundException ex)
            {
                return;
            }

            // Zero or a negative size means no table is available.
            if (bufferSize <= 0)
            {
                return;
            }

            // The unmanaged buffer is freed on the error path and right after its bytes are copied
            // into a managed array.
            IntPtr pFirmwareTableBuffer = Marshal.AllocHGlobal(bufferSize);
            GetSystemFirmwareTable(RsmbSignature, 0x0, pFirmwareTableBuffer, bufferSize);
            // SetLastError = true makes GetLastWin32Error report the code from this second call; a
            // nonzero code discards the buffer.
            if (Marshal.GetLastWin32Error() != 0)
            {
                Marshal.FreeHGlobal(pFirmwareTableBuffer);
                return;
            }

            byte[] FirmwareTableBuffer = new byte[bufferSize];
            Marshal.Copy(pFirmwareTableBuffer, FirmwareTableBuffer, 0x0, bufferSize);
            Marshal.FreeHGlobal(pFirmwareTableBuffer);


            // Parse the SMBios nfomation from the raw buffer
            _RawBiosData = new RawBiosData();
            // Header layout: byte 0 calling-method flag, bytes 1 and 2 major and minor version,
            // byte 3 DMI revision, bytes 4 to 7 the length of the structure area that starts at
            // byte 8. For example, Length 0x500 copies bytes 0x8 through 0x507.
            _RawBiosData.Used20CallingMethod = FirmwareTableBuffer[0x00];
            _RawBiosData.SMBiosMajorVersion = FirmwareTableBuffer[0x01];
            _RawBiosData.SMBiosMinorVersion = FirmwareTableBuffer[0x02];
            _RawBiosData.DmiRevision = FirmwareTableBuffer[0x03];
            _RawBiosData.Length = BitConverter.ToUInt32(FirmwareTableBuffer, 0x04);
            _RawBiosData.SmBiosTableData = new byte[_RawBiosData.Length];
            Array.Copy(FirmwareTableBuffer, 0x08, _RawBiosData.SmBiosTableData, 0x0, _RawBiosData.Length);

            // Bubble up major and minor versions to SMBios props
            SMBiosMajorVersion = _RawBiosData.SMBiosMajorVersion;
            SMBiosMinorVersion = _RawBiosData.SMBiosMinorVersion;
        }

        /// <summary>
        /// Walks structures back to back. Each has a formatted area of Length bytes that starts
        /// with type, length and a 2-byte handle, then a string set ended by two zero bytes. A null
        /// buffer throws ArgumentNullException.
        /// </summary>
        private static List<SMBiosTableIndex> ParseSMBiosTables(byte[] SMBiosTables)
        {
            List<SMBiosTableIndex> SMBiosTableList = new List<SMBiosTableIndex>();

            // WMI buffer can't be null
            if (SMBiosTables == null)
            {
                throw new ArgumentNullException();
            }

            UInt32 index = 0;
            UInt32 arrayLength = Convert.ToUInt32(SMBiosTables.Length);

            // Trace for a structure at offset 0 with Length 0x1B: reading type and length leaves
            // index at 2. The handle read does not advance, so adding Length − 2 = 25 lands on
            // 0x1B, the first string byte. For the string set "ab\0cd\0\0" the scan stops at the
            // zero after "cd", and +2 steps onto the next structure. With no strings the two zeros
            // come at once and the scan does not run.
            while (index < arrayLength)
            {
                // Info index start
                SMBiosTableIndex smBiosTableIndex = new SMBiosTableIndex();
                // StartIndex is the offset of the type byte; the table readers add their field
                // offsets to it.
                smBiosTableIndex.StartIndex = index;

                // Type
                // Type is an unsigned 8 characters..do not need to convert
                smBiosTableIndex.Type = SMBiosTables[index++];

                // Length
                // Length is an unsigned 8 characters..do not need to convert
                smBiosTableIndex.Length = SMBiosTables[index++];

                // Handle
                smBiosTableIndex.Handle = BitConverter.ToUInt16(SMBiosTables, (int)index);

                // Skip the length to get to the unformed data
                index += smBiosTableIndex.Length - 2U;

                // Runs of Strings...2 zeroes signal the end of the run
                while (SMBiosTables[index] != 0 || SMBiosTables[index + 1] != 0)
                {
                    index++; // move to next ascii character
                }
                index += 2; // Go past the 2 Zeroes

                SMBiosTableList.Add(smBiosTableIndex);
            }
            return SMBiosTableList;
        }

        /// <summary>
        /// Uses the first OEM strings structure (type 11); the constructor must already have filled
        /// _RawBiosData.
        /// </summary>
        private void UpdateOEMStrings()
        {
            SMBiosTableIndex tableIndex = GetTable(OEMStringsType);

            _OEMStrings = new OEMStrings(_RawBiosData.SmBiosTableData, tableIndex);
        }

        private void UpdateSystemInfo()
        {
            SMBiosTableIndex tableIndex = GetTable(SystemInfoType);

            _System = new SystemInfo(_RawBiosData.SmBiosTableData, tableIndex);
        }

        private void UpdateBaseBoard()
        {
            SMBiosTableIndex tableIndex = GetTable(BaseBoardType);

            _BaseBoard = new BaseBoard(_RawBiosData.SmBiosTableData, tableIndex);
        }
    }
}
