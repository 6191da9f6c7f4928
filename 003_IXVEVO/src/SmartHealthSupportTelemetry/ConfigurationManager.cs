/*
 * Loads a support-telemetry configuration as JSON text from a resource embedded in the running
 * assembly, picked by problem name, through one lazily created shared instance. Callers get the
 * whole resource text, or an empty string when it can't be found or read; failures are logged
 * rather than thrown.
 */
using System;
using System.IO;
using System.Reflection;
using log4net;

namespace IXVEVO.SmartHealthSupportTelemetry
{
    internal class ConfigurationManager
    {
        /// <summary>
        /// ExecutionAndPublication lets only one thread run the constructor, even when first access
        /// is concurrent.
        /// </summary>
        private static readonly Lazy<ConfigurationManager> lazy =
            new Lazy<ConfigurationManager>(() => new ConfigurationManager(), System.Threading.LazyThreadSafetyMode.ExecutionAndPublication);

        public static ConfigurationManager Instance => lazy.Value;

        private static readonly ILog LOG = LogManager.GetLogger(typeof(ConfigurationManager));
        public string FetchConfigurationAsync(string  problemName)
        {
            try
            {
                return FetchFromEmbeddedResourceAsync(problemName);
            }
            catch (Exception ex)
            {
                LOG.Error("Error in " + ex.Message);
            }
            return "";
        }

        private string FetchFromEmbeddedResourceAsync(string  problemName)
        {
            try
            {
               
                Assembly assembly = Assembly.GetExecutingAssembly();
                // For problemName "Disk" this looks up
                // "Watcher.SupportTelemetry.Resources.Disk.json".
                string resourceToFind = "Watcher.SupportTelemetry.Resources." + problemName + ".json";
               

                using (Stream resourceStream = assembly.GetManifestResourceStream(resourceToFind))
                {
                    // A missing resource gives a null stream; throwing here sends it to the catch
                    // below, so the caller gets an empty string.
                    if (resourceStream == null)
                    {
                        throw new FileNotFoundException("Configuration for "+ problemName + " not found.");
                    }

                    using (var reader = new StreamReader(resourceStream))
                    {
                        // Waits on the read until the whole text is returned, so this method runs
                        // synchronously.
                        return reader.ReadToEndAsync().Result;
                    }
                }
            }
            catch(Exception ex)
            {
                LOG.Error(ex.Message);
            }
            return string.Empty;
        }
    }
}
