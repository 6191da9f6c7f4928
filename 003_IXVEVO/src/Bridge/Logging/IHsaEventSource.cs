namespace Ixvevo.Bridge.Logging
{
    /// <summary>
    /// Trace event source of one RPC endpoint.
    /// </summary>
    internal interface IHsaEventSource
    {
        void Info(string message);
        void Warn(string message);
        void Error(string message);
    }
}
