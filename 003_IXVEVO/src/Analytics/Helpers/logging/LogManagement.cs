using System;
using System.IO;
using System.Reflection;
using log4net;
using log4net.Appender;
using log4net.Config;
using log4net.Core;
using log4net.Layout;
using log4net.Repository.Hierarchy;

namespace IXVEVO.Analytics.Helpers.logging
{
    /// <summary>
    /// Gives the analytics library a log file of its own when the host has not configured log4net.
    /// </summary>
    internal static class LogManagement
    {
        /// <summary>
        /// Logs to "logs\analytics.log" in the app's data folder, at Debug level when verbose.
        /// A host that configured log4net keeps its own setup. Never throws.
        /// </summary>
        public static void InitializeLog(string appName, bool verbose)
        {
            try
            {
                var repository = LogManager.GetRepository(Assembly.GetExecutingAssembly());
                if (repository.Configured)
                {
                    return;
                }

                var appender = new RollingFileAppender
                {
                    File = Path.Combine(ApplicationHelper.ApplicationDataFolder(appName), "logs", "analytics.log"),
                    AppendToFile = true,
                    MaxSizeRollBackups = 2,
                    MaximumFileSize = "1MB",
                    Layout = new PatternLayout("%date [%thread] %-5level %logger - %message%newline")
                };
                appender.ActivateOptions();
                BasicConfigurator.Configure(repository, appender);
                ((Hierarchy)repository).Root.Level = verbose ? Level.Debug : Level.Info;
            }
            catch (Exception)
            {
            }
        }
    }
}
