namespace IXVEVO.Watcher
{
    /// <summary>
    /// Something of a watched app whose state is checked and watched, reporting to its app when it
    /// breaks or is mended.
    /// </summary>
    interface MonitoredItem
    {
        bool IsItemCompliant();

        void StartMonitoring();

        void StopMonitoring();
    }

    enum ITEM_TYPE
    {
        FILE_ITEM
    }

    enum MonitoredItemStatus
    {
        NotMonitoring,
        Compliant,
        NonCompliant
    }
}
