/*
 * Sets up and hands out log4net loggers for the library. EnableLog reads an XML configuration
 * embedded as a manifest resource, puts the log directory into the global "logFullFileName"
 * property and applies the configuration to a named repository, creating that repository if it
 * does not exist yet. GetLogger returns loggers from that repository once EnableLog has stored it,
 * and from the default repository before then. Loggers fetched before EnableLog, such as those
 * held in static fields, stay bound to the default repository. Both methods share one lock, and
 * every failure is swallowed, so EnableLog can leave logging unconfigured and GetLogger can return
 * null.
 */
using System;
using System.IO;
using System.Reflection;

namespace IXVEVO.NetworkProxy
{
    internal static class LogHelper
    {
        internal const string LogRepositoryName = "IXVEVO.NetworkProxy.Repository";

        private static readonly object _loggerInstanceMutex = new object();
        private static log4net.Repository.ILoggerRepository _logRepo = null;

        public static void EnableLog(DirectoryInfo logDirectory)
        {
            lock (_loggerInstanceMutex)
            {
                try
                {
                    // This exception is caught by the empty handler below, so a null directory
                    // leaves logging unchanged without any error being reported.
                    if (logDirectory == null) { throw new NullReferenceException("Parameter logDirectory value cannot be Null."); }

                    using (Stream stream = Assembly.Load("HPNetworkProxy").GetManifestResourceStream("IXVEVO.NetworkProxy.Resources.log4net_config.xml"))
                    {
                        // The property is global, so it is set before Configure applies the
                        // configuration below.
                        log4net.GlobalContext.Properties["logFullFileName"] = logDirectory.FullName;

                        // The repository is looked up first because log4net throws when it is
                        // asked to create a repository name that already exists; GetRepository
                        // turns a failed lookup into null.
                        _logRepo = GetRepository(LogRepositoryName);
                        if (_logRepo == null)
                        {
                            _logRepo = log4net.LogManager.CreateRepository(LogRepositoryName);
                        }
                        log4net.Config.XmlConfigurator.Configure(_logRepo, stream);
                    }
                }
                catch
                {
                }
            }
        }

        internal static log4net.ILog GetLogger(Type type)
        {
            lock (_loggerInstanceMutex)
            {
                log4net.ILog log = null;
                try
                {
                    if (_logRepo == null)
                    {
                        log = log4net.LogManager.GetLogger(type);
                    }
                    else
                    {
                        log = log4net.LogManager.GetLogger(LogRepositoryName, type);
                    }
                }
                catch
                {
                }
                // If log4net throws, this returns null.
                return log;
            }

        }

        private static log4net.Repository.ILoggerRepository GetRepository(string logRepositoryName)
        {
            log4net.Repository.ILoggerRepository loggerRepository = null;
            try
            {
                loggerRepository = log4net.LogManager.GetRepository(logRepositoryName);
            }
            catch
            {
            }
            // Returns null when log4net throws, for example when no repository has this name.
            return loggerRepository;
        }
    }
}
