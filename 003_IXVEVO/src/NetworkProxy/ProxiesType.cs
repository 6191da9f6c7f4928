namespace IXVEVO.NetworkProxy
{
    /// <summary>
    /// A source of proxy addresses that a request may be sent through.
    /// </summary>
    internal enum ProxiesType
    {
        All,
        DirectNoProxy,
        GPOEnabled,
        UserIEEnabled,
        DaasEnabled
    }

    /// <summary>
    /// How a proxy address was configured: a fixed address or an auto-config script.
    /// </summary>
    internal enum PolicyEnum
    {
        Static,
        Dynamic
    }
}
