/*
 * Shared readers that turn an SMBIOS structure's bytes into strings and numbers, given the whole
 * structure area and an SMBiosTableIndex. Field offsets passed in are relative to the structure's
 * StartIndex. A string field holds a 1-based number into the string set after the formatted area:
 * GetString reads that number and GetStringByIndex resolves it, while GetUnformattedStrings reads
 * a run of strings from a fixed byte offset. The string readers and GetUuid return null for a null
 * index. GetByte, GetWord and GetQuadWord need a non-null one.
 */
using System;
using System.Text;

namespace IXVEVO.SmartHealthLib.SMBios
{
    // Base class representing any SMBios Table and it's Structure Table
    // Nothing public in here except maybe a few Getters
    internal class SMBiosTable
    {
        // Access a series of null terminated strings
        protected static String[] GetUnformattedStrings(byte[] tableData, SMBiosTableIndex tableIndex, byte stringIndexLocation, UInt32 count)
        {
            // Reads count consecutive zero-terminated ASCII strings starting at byte offset
            // stringIndexLocation, not through a string number. A zero first byte means an empty
            // set and gives null. Example: bytes "x\0yz\0\0" with count 2 give ["x", "yz"].
            if (tableIndex == null)
            {
                return null;
            }

            UInt32 strIndex = tableIndex.StartIndex + stringIndexLocation;

            if (tableData[strIndex] == 0)
            {
                return null;
            }

            String[] unformedStrings = new String[count];

            UInt32 stringStart = strIndex;
            UInt32 runningUnformattedStrings = 0;

            while (runningUnformattedStrings < count)
            {
                while (tableData[strIndex] != 0)
                {
                    strIndex++;
                }
                unformedStrings[runningUnformattedStrings] = Encoding.ASCII.GetString(tableData, (int)stringStart, (int)(strIndex - stringStart));

                strIndex++;
                stringStart = strIndex;
                runningUnformattedStrings++;
            }

            return unformedStrings;
        }

        // Access an unformatted String
        protected static String GetString(byte[] tableData, SMBiosTableIndex tableIndex, byte stringIndexLocation)
        {
            // The byte at the field offset is a string number. The string set begins right after
            // the formatted area, at StartIndex + Length. The result is trimmed of surrounding
            // whitespace, and number 0 gives null.
            String value = null;

            if (tableIndex != null)
            {
                Byte stringIndex = tableData[tableIndex.StartIndex + stringIndexLocation];
                value = GetStringByIndex(tableData, tableIndex.StartIndex + (UInt32)tableIndex.Length, stringIndex);
                if (value != null)
                {
                    value = value.Trim();
                }
            }

            return value;
        }

        /// <summary>
        /// Skips stringIndex − 1 strings, then reads up to the next zero. Example: set "ab\0cd\0\0"
        /// and number 2: the first loop passes "ab" and its zero and lands on "c", and the result
        /// is "cd".
        /// </summary>
        private static String GetStringByIndex(byte[] tableData, UInt32 formattedSectionIndex, Byte stringIndex)
        {
            if (stringIndex == 0)
            {
                return null;
            }

            Byte runningStringCount = 1;
            UInt32 unformattedIndex = formattedSectionIndex;

            while (runningStringCount < stringIndex)
            {
                while (tableData[unformattedIndex] != 0)
                {
                    unformattedIndex++; // look for the null character
                }
                unformattedIndex++; // goto the next character after the stringCounter
                runningStringCount++; // increment our current string counter
            }

            // get the final byte count
            UInt32 finalIndex = unformattedIndex;
            while (tableData[finalIndex] != 0)
            {
                finalIndex++;
            }

            return Encoding.ASCII.GetString(tableData, (int)unformattedIndex, (int)(finalIndex - unformattedIndex));
        }

        /// <summary>
        /// uuidIndex is a byte offset to 16 raw UUID bytes, not a string number.
        /// </summary>
        protected static String GetUuid(byte[] tableData, SMBiosTableIndex tableIndex, Byte uuidIndex)
        {
            String value = null;

            if (tableIndex != null)
            {
                value = ConstructUuid(tableData, tableIndex.StartIndex + uuidIndex);
            }

            return value;
        }

        /// <summary>
        /// The first three groups are written with their bytes reversed and the last two in stored
        /// order. Bytes 00 to 0F give 03020100-0504-0706-0809-0A0B0C0D0E0F in uppercase hex.
        /// </summary>
        private static String ConstructUuid(byte[] tableData, UInt32 startIndex)
        {
            StringBuilder sb = new StringBuilder();

            sb.AppendFormat("{0:X2}", tableData[startIndex + 3]);
            sb.AppendFormat("{0:X2}", tableData[startIndex + 2]);
            sb.AppendFormat("{0:X2}", tableData[startIndex + 1]);
            sb.AppendFormat("{0:X2}", tableData[startIndex + 0]);
            sb.Append("-");
            sb.AppendFormat("{0:X2}", tableData[startIndex + 5]);
            sb.AppendFormat("{0:X2}", tableData[startIndex + 4]);
            sb.Append("-");
            sb.AppendFormat("{0:X2}", tableData[startIndex + 7]);
            sb.AppendFormat("{0:X2}", tableData[startIndex + 6]);
            sb.Append("-");
            sb.AppendFormat("{0:X2}", tableData[startIndex + 8]);
            sb.AppendFormat("{0:X2}", tableData[startIndex + 9]);
            sb.Append("-");
            sb.AppendFormat("{0:X2}", tableData[startIndex + 10]);
            sb.AppendFormat("{0:X2}", tableData[startIndex + 11]);
            sb.AppendFormat("{0:X2}", tableData[startIndex + 12]);
            sb.AppendFormat("{0:X2}", tableData[startIndex + 13]);
            sb.AppendFormat("{0:X2}", tableData[startIndex + 14]);
            sb.AppendFormat("{0:X2}", tableData[startIndex + 15]);

            return sb.ToString();
        }

        protected byte GetByte(byte[] tableData, SMBiosTableIndex tableIndex, byte byteIndex)
        {
            return tableData[tableIndex.StartIndex + byteIndex];
        }

        /// <summary>
        /// Two bytes in BitConverter's machine byte order; stored bytes 34 12 give 0x1234 on a
        /// little-endian machine.
        /// </summary>
        protected UInt16 GetWord(byte[] tableData, SMBiosTableIndex tableIndex, byte wordIndex)
        {
            return BitConverter.ToUInt16(tableData, (int)tableIndex.StartIndex + wordIndex);
        }

        /// <summary>
        /// Returns the eight bytes as 16 hex digits, highest address first, so stored bytes 01 00
        /// 00 00 00 00 00 00 read as 0000000000000001.
        /// </summary>
        protected String GetQuadWord(byte[] tableData, SMBiosTableIndex tableIndex, byte quadWordIndex)
        {
            StringBuilder sb = new StringBuilder();

            for (int i = 7; i >= 0; i--)
            {
                sb.AppendFormat("{0:X2}", tableData[tableIndex.StartIndex + quadWordIndex + i]);
            }

            return sb.ToString();
        }
    }
}
