/*
 * Declares the msi.dll import that enumerates products sharing an upgrade code, one product code
 * per index, loaded from System32 only.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace IXVEVO.Watcher.Util
{
    internal static class NativeMethods
    {
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        [DllImport("msi.dll", CharSet = CharSet.Unicode)]
        internal static extern int MsiEnumRelatedProducts(string lpUpgradeCode, int dwReserved, int iProductIndex, StringBuilder lpProductBuf);
    }
}
