/*
 * Looks up the executable path for a process id by trying three sources in turn: the process's
 * main module, then the WMI Win32_Process ExecutablePath, then the WMI Win32_Service PathName.
 * Errors in each step are swallowed, so a failure just moves on to the next source. The result is
 * null when the first lookup fails and both WMI queries throw. It is empty when no source yields a
 * path.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Management;
using System.Security;

namespace IXVEVO.Analytics.Helpers
{
    internal class SystemHelper
    {
        public static string GetPathFromProcessId(int processId)
        {
            string path = null;
            try
            {
                using (Process proc = Process.GetProcessById(processId))
                {
                    path = proc.MainModule.FileName;
                }
            }
            catch
            {
                // ignored
            }

            // The WMI helpers return an empty string rather than null when nothing is found. That
            // is why this step checks only for null while the next one checks for null or empty.
            if (path == null)
            {
                try
                {
                    path = GetProcessPathFromProcessId(processId);
                }
                catch
                {
                    // ignored
                }
            }

            if (string.IsNullOrEmpty(path))
            {
                try
                {
                    path = GetServicePathFromProcessId(processId);
                }
                catch
                {
                    // ignored
                }
            }

            return path;
        }

        private static string GetProcessPathFromProcessId(int processId)
        {
            string path = null;
            // The id is an int, so concatenating it into the WQL text always yields a plain
            // numeric filter.
            string qry = "SELECT ExecutablePath FROM Win32_Process WHERE ProcessId = " + processId;
            using (var searcher = new ManagementObjectSearcher(qry))
            using (var results = searcher.Get())
            {
                var mo = results.Cast<ManagementObject>().FirstOrDefault();
                if (mo != null)
                {
                    path = (string)mo["ExecutablePath"];
                }
            }
            // Trimming strips quotes, spaces, apostrophes and backslashes from both ends, so a
            // trailing backslash is removed as well.
            return path == null ? "" : path.Trim('\"', ' ', '\'', '\\');
        }

        private static string GetServicePathFromProcessId(int processId)
        {
            string path = null;
            string qry = "SELECT PathName FROM Win32_Service WHERE ProcessId = " + processId;
            using (var searcher = new ManagementObjectSearcher(qry))
            using (var results = searcher.Get())
            {
                var mo = results.Cast<ManagementObject>().FirstOrDefault();
                if (mo != null)
                {
                    path = (string)mo["PathName"];
                }
            }
            // A service PathName can carry arguments after the quoted path, so a quoted path ends
            // at its closing quote: "\"C:\\s.exe\" -k x" becomes C:\s.exe.
            if (path != null && path.StartsWith("\"") && path.IndexOf('\"', 1) > 0)
            {
                path = path.Substring(1, path.IndexOf('\"', 1) - 1);
            }
            return path == null ? "" : path.Trim('\"', ' ', '\'', '\\');
        }
    }
}
