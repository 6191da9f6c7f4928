using System;

namespace IXVEVO.NetworkProxy
{
    /// <summary>
    /// Thrown when Windows reports no internet connection before a request is sent.
    /// </summary>
    internal class InternetNotAvailableException : Exception
    {
        public InternetNotAvailableException(string message) : base(message) { }
    }
}
