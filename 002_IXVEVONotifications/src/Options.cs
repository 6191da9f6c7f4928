/*
 * Declares the command-line options that Program parses, choosing which notification to show, how
 * long to wait first, or whether to uninstall.
 */
using CommandLine;
using static IXVEVO.Notifications.Library.Constants;

namespace IXVEVO.Notifications
{
    class Options
    {
        [Option('n', "notification", Required = false, HelpText = "The command-line name of the notification to run.")]
        public Service Notification { get; set; }

        /// <summary>
        /// Given in seconds; Program sleeps 1000 times this value before showing the notification.
        /// </summary>
        [Option('d', "delay", Required = false, Default = 0, HelpText = "How long to wait before showing notification.")]
        public int Delay { get; set; }

        [Option('u', "uninstall", Required = false, HelpText = "Uninstalls the notification app.")]
        public bool Uninstall { get; set; }
    }
}
