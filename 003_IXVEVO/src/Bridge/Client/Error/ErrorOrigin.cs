namespace Ixvevo.Bridge.Client.Error
{
    /// <summary>
    /// Where a status code comes from, read from its top bits by ErrorParser.GetErrorOrigin.
    /// </summary>
    internal enum ErrorOrigin
    {
        NoError,
        Service,
        ServiceHost,
        Client,
        System,
        Unknown
    }
}
