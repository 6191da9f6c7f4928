/*
 * Reads the product string named at offset 0x5 of its structure; null without an index or string.
 */
using System;

namespace IXVEVO.SmartHealthLib.SMBios
{
    class BaseBoard : SMBiosTable
    {
        const byte BaseBoardProductIndex = 0x5;

        public String Product { get; }

        public BaseBoard(Byte[] tableData, SMBiosTableIndex tableIndex)
        {
            Product = GetString(tableData, tableIndex, BaseBoardProductIndex);
        }
    }
}
