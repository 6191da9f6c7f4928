/*
 * Holds an application name, a data class id and a maximum data size, fixed at construction.
 */
namespace IXVEVO.Analytics.Model
{
    internal class HPAppInfo
    {
        public string AppName { get; private set; }
        
        public string DataClassId { get; private set; }

        public int DataSizeMax { get; private set; }

       internal HPAppInfo(string appName, string dataClassId, int dataSizeMax)
        {
            // A null argument becomes empty and surrounding whitespace is trimmed, so "  app " is
            // stored as "app".
            AppName = appName?.Trim() ?? string.Empty;
            DataClassId = dataClassId?.Trim() ?? string.Empty;
            DataSizeMax = dataSizeMax;
        }
    }
}
