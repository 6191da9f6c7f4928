/*
 * Reports the file version of the assembly that contains AssemblyHelper.
 */
using System.Reflection;

namespace IXVEVO.Analytics.Helpers
{
    internal class AssemblyHelper
    {
        private static readonly Assembly _assemblyInfo;
        

        public static System.Version AssemblyVersion
        {
            get
            {
                var strVersion = _assemblyInfo.GetCustomAttribute<AssemblyFileVersionAttribute>()?.Version;
                // A missing attribute gives null, and TryParse fails on null or malformed text, so
                // both cases fall back to 0.0.0.0.
                if (!System.Version.TryParse(strVersion, out var version))
                {
                    version = new System.Version("0.0.0.0");
                }

                return version;
            }
        }

        static AssemblyHelper()
        {
            _assemblyInfo = typeof(AssemblyHelper).GetTypeInfo().Assembly;
        }
    }
}
