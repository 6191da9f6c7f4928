namespace IXVEVO.SmartHealth.Cache
{
    /// <summary>
    /// A store that values are written to and read back from; the argument names the target.
    /// </summary>
    interface ICache
    {
        void WriteToCache(object data);

        string ReadFromCache(object data);

        void ClearCache();
    }
}
