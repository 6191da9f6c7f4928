/*
 * Reconfigures log4net from an embedded XML configuration. It first ensures the log directory
 * exists, then fills the {{application}} placeholder with the service scan service name.
 */
using System.IO;
using System.Reflection;
using System.Text;
using IXVEVO.SmartHealthLib.Utils;
using log4net.Config;
using log4net.Util;
using IXVEVO.SmartHealthLib;


namespace IXVEVO.SmartHealth.Utils
{
    /// <summary>
    /// LoggingUtil
    /// </summary>
    class LoggingUtil
    {
        private static Stream GetLogPathBasedOnServiceMode(Stream xmlString)
        {
            // Disposing the reader also disposes the input resource stream, so the caller's later
            // dispose of it does nothing. The returned MemoryStream is new and owned by the
            // caller.
            using (var reader = new StreamReader(xmlString))
            {
                string xmlText = reader.ReadToEnd();
                xmlText = xmlText.Replace("{{application}}", hptpsmarthealth.Utils.HelperFunctions.GetServiceScanServiceName());
                Stream stream = new MemoryStream(Encoding.UTF8.GetBytes(xmlText));

                return stream;
            }
        }

        /// <summary>
        /// Reinitialize logging and for empty path
        /// </summary>
        public static void ReinitLogging()
        {
            try
            {
                // A failure to create the directory is ignored and configuration still goes ahead.
                // CreateDirectory does nothing if the folders already exist.
                Directory.CreateDirectory(Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData), "IXVEVO", "StreamLog", "IXVEVO Services Scan"));

            }
            catch { }
            // If the resource name is not found, GetManifestResourceStream returns null and the
            // StreamReader constructor throws, which escapes ReinitLogging.
            using (Stream xmlConfigStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("daltador.Resources.log4net_debug.xml"))
            {
               
                using(Stream streamWithChangedPath = GetLogPathBasedOnServiceMode(xmlConfigStream))
                {
                    XmlConfigurator.Configure(streamWithChangedPath);
                }
                
            }
        }
    }
}
