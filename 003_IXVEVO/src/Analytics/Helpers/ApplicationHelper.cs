using System;
using System.IO;

namespace IXVEVO.Analytics.Helpers
{
    internal static class ApplicationHelper
    {
        /// <summary>
        /// Retrieves the application data folder.
        /// AppName argument will generally be AppInstallationUuidHelper.AppName.
        /// </summary>
        /// <param name="appName">Name of the application.</param>
        /// <returns>A string indicating the Application Data Folder location.</returns>
        /// <example>ProgramData/hp/AppName/alchemy</example>
        internal static string ApplicationDataFolder(string appName = "")
        { 
            return
                Path.Combine(
                    Environment.GetFolderPath(
                        Environment.SpecialFolder.CommonApplicationData),
                        "hp",
                        appName,
                        "alchemy");
        }

        /// <summary>
        /// Generates a unique filename based on fileNameParams and appends a FileExtension on it.
        /// </summary>
        /// <param name="fileExtension">The file extension.</param>
        /// <param name="fileNameParams">The file name parameters.</param>
        /// <returns>The generated file name.</returns>
        internal static string UniqueFileName(string fileExtension, params object[] fileNameParams)
        {
            // Every dot is removed, so both ".json" and "json" give the same extension, and
            // "tar.gz" becomes "targz".
            if (fileExtension.Contains("."))
            {
                fileExtension = fileExtension.Replace(".", string.Empty);
            }

            return string.Join("_", fileNameParams) + "." + fileExtension;
        }

        /// <summary>
        /// Returns the File Unix Time Stamp.
        /// </summary>
        /// <returns>A Long value indicating the UTC Timestamp</returns>
        internal static long UnixTimestampInUtc()
        {
            // The epoch is built with Kind Unspecified, but subtraction ignores Kind, so the
            // difference from UtcNow is still correct.
            var epochStart = new DateTime(1970, 1, 1);
            var timeSpan = DateTime.UtcNow - epochStart;

            // Whole seconds elapsed: the cast truncates.
            return (long)timeSpan.TotalSeconds;
        }
    }
}
