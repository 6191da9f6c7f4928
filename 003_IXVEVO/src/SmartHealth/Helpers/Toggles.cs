/*
 * Reports whether QA logging is turned on through a machine policy value in the registry.
 */
using System;
using Microsoft.Win32;
using System.Windows;
using System.Diagnostics.Tracing;
using IXVEVO.Hsa.Helpers;
using IXVEVO.Hsa.Models;

namespace IXVEVO.SmartHealth.Helpers
{
    class Toggles
    {
        public static bool IsQALoggingSet()
        {
            try
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Policies\\IXVEVO\\Consent"))
                {
                    if (key != null)
                    {
                        var keyValue = key.GetValue("QALogging");
                        // The value's text must equal "true", ignoring case; a DWORD 1 reads as
                        // "1" and gives false.
                        if (keyValue != null && keyValue.ToString().Equals("true", StringComparison.OrdinalIgnoreCase))
                        {
                            return true;
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
            // A missing key or value, or any exception while reading, such as denied access, leads
            // here.
            return false;
        }
    }
}
