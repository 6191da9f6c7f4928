using CommandLine;
using IXVEVO.SmartHealth.Consent;
using log4net;
using Microsoft.Win32;
using Microsoft.Win32.TaskScheduler;
using IXVEVO.SmartHealth;
using IXVEVO.SmartHealth.CustomExceptions;
using IXVEVO.SmartHealth.Security.Secureboot;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Principal;
using System.ServiceProcess;
using static IXVEVO.SmartHealthLib.Constants;

namespace hptpsmarthealth.Utils
{
    class HelperFunctions
    {
        private static string _strServiceName = string.Empty;
        private static string _strExeName = string.Empty;

        //specific to SmartHealth / Services Scan, but put it here for now
        internal const string EXECUTABLE_NAME_SMART_HEALTH = "hptpsmarthealth.exe";
        internal const string EXECUTABLE_NAME_SERVICES_SCAN = "hpsvcsscan.exe";

        internal const string SERVICE_NAME_SMART_HEALTH = "daltador";
        internal const string SERVICE_NAME_SERVICES_SCAN = "hpsvcsscan";
        public static void LogAndPrint(ILog LOG, string msg, string LogLvl ="Info")
        {
            Console.WriteLine(msg);      
            // An unknown level falls back to Error. The level name is used as a log4net ILog
            // method name that takes a single object argument.
            LogLvl = new[] { "Debug", "Info", "Warn", "Error", "Fatal" }.Contains(LogLvl) ? LogLvl : "Error";
            // reflection method just to get arbitary log4net level calling functionality
            var loginfo = LOG.GetType().GetMethod(LogLvl, new System.Type[] { typeof(object) });
            loginfo.Invoke(LOG, new string[] { msg });
        }

        /// <summary>
        /// Chosen once from the current exe name and cached: the smart-health exe maps to its own
        /// service name, any other exe maps to the services-scan name.
        /// </summary>
        public static string GetServiceScanServiceName()
        {
            if(string.IsNullOrEmpty(_strServiceName))
            {
                // use exe names as their corresponding service names too
                if(GetServicesScanExeName().Equals(EXECUTABLE_NAME_SMART_HEALTH))
                {
                    _strServiceName = SERVICE_NAME_SMART_HEALTH;
                }
                else
                {
                    _strServiceName = SERVICE_NAME_SERVICES_SCAN;
                }
            }

            return _strServiceName;
        }

        public static string GetStandaloneServicesScanName()
        {
            return SERVICE_NAME_SMART_HEALTH;
        }

        public static string GetStandaloneServicesScanExeName()
        {
            return EXECUTABLE_NAME_SMART_HEALTH;
        }


        /// <summary>
        /// Derived from the current process name, so renaming the executable changes both this
        /// value and the cached service name.
        /// </summary>
        public static string GetServicesScanExeName()
        {
            if (string.IsNullOrEmpty(_strExeName))
            {
                // lets just return the same name as the program we are executing, thus the service will be referring to the same name.
                _strExeName = Process.GetCurrentProcess().ProcessName + ".exe";
            }
            return _strExeName;
        }

        /// <summary>
        /// Generic process executer
        /// </summary>
        /// <param name="strFileName">cmd for example</param>
        /// <param name="strArguments">arguments of the cmd</param>
        public static void ExecuteProcess(string strFileName, string strArguments)
        {
            try
            {                            
                var psi = new ProcessStartInfo();
                psi.WindowStyle = ProcessWindowStyle.Normal;
                psi.CreateNoWindow = true;
                psi.UseShellExecute = false;
                psi.FileName = Path.Combine(Environment.SystemDirectory, @"cmd.exe");
                psi.Arguments = strArguments;
                using (Process p = Process.Start(psi))
                    p.WaitForExit();                
            }
            catch
            {
                // ignore it.
                // observed many times the exception is expecetd for this call but the intended call goes through.
            }
        }
    }
}
