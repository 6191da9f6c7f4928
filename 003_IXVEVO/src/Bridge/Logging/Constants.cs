namespace Ixvevo.Bridge.Logging
{
    /// <summary>
    /// Tag strings for debug output lines.
    /// </summary>
    internal sealed class Constants
    {

        // Constant messages we want to use while we fix our logging story
        public const string VsOutputInfo = "[INFO]";
        public const string VsOutputWarn = "[WARN]";
        public const string VsOutputError = "[ERROR]";
    }
}
