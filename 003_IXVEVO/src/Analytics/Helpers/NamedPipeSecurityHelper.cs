/*
 * Checks the process that serves a connected named pipe. It reads the server's process ID from the
 * pipe handle through kernel32, resolves the ID to an executable path, and runs two signature
 * checks on that file. The check passes if either signature check succeeds. Any exception is
 * logged and counts as a failure.
 */
using log4net;
using System;
using System.IO.Pipes;
using System.Runtime.InteropServices;

namespace IXVEVO.Analytics.Helpers
{
    internal class NamedPipeSecurityHelper
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(NamedPipeSecurityHelper));
        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool GetNamedPipeServerProcessId(IntPtr Pipe, out uint ClientProcessId);

        public static bool ServerIsSecure(NamedPipeClientStream namedPipeClient)
        {
            try
            {
                // id stays 0 if the lookup fails, and the check below treats 0 as a failure.
                uint id = Convert.ToUInt32(0);
                IntPtr handle = namedPipeClient.SafePipeHandle.DangerousGetHandle();
                GetNamedPipeServerProcessId(handle, out id);
                int processId = (int)id;
                LOG.Info(string.Format("prodId: {0}", processId));
                if (processId == 0)
                {
                    LOG.Error("error looking up process ID");
                    return false;
                }
                string fullPath = SystemHelper.GetPathFromProcessId(processId);
                LOG.Info("fullPath: " + fullPath);
                bool isValidResult = ExeInternalSignatureCheck.HasValidSignature(fullPath);
                bool result = DigitalSignatureVerification.Verify(fullPath);
                LOG.Info(string.Format(".HPSign file check result: {0}", isValidResult));
                LOG.Info(string.Format("winTrust check result: {0}", result));
                // Either check passing is enough. Both results are logged first, so a rejection
                // shows which check failed.
                bool isSigningResult = (isValidResult || result);
                return isSigningResult;
            }
            catch (Exception ex)
            {
                LOG.Error(string.Format("{0} Exception occurred in NamePipeCheck", ex));
            }

            return false;
        }
    }
}
