/*
 * Derives the Windows setup state from the ImageState registry value and a native OOBE completion
 * query. The registry text is parsed by enum name. A complete image is then split into the two
 * CUSTOM_ OOBE states by the OOBE flag, and other states pass through. Any exception sets UNKNOWN.
 * The constructor runs one check, and later calls refresh SetupState.
 */
using IXVEVO.SmartHealth.Helpers;
using log4net;
using System;
using System.Runtime.InteropServices;
namespace IXVEVO.SmartHealthLib.SetupState
{
    class RegApiSetupStateCheck : WindowsSetupStateCheck
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(RegApiSetupStateCheck));

        private string SubKeyPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Setup\State";
        private string RegValueName = "ImageState";

        /// <summary>
        /// Keeps the last successful OOBE answer. A failed native query leaves the previous value,
        /// which is false before any success.
        /// </summary>
        private bool _isOOBEComplete;
        
        private WindowsSetupState regState = WindowsSetupState.UNKNOWN;

        public RegApiSetupStateCheck()
        {
            UpdateCurrentWindowsSetupState();
        }

        public override void UpdateCurrentWindowsSetupState()
        {
            try
            {
                string value;
                // Closed after reading, so the next check reads what has been written since.
                using (var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(SubKeyPath))
                {
                    value = (string) key.GetValue(RegValueName);
                }
                // Enum.Parse matches exact member names and throws for an unknown name or a null
                // value. A missing subkey makes key null, so GetValue throws. Both cases land in
                // the catch and yield UNKNOWN.
                regState = (WindowsSetupState) Enum.Parse(typeof (WindowsSetupState), value);

                bool isOOBEComplete = false;
                if (NativeMethods.OOBEComplete(ref isOOBEComplete))
                {
                    _isOOBEComplete = isOOBEComplete;
                }
                else
                {
                    LOG.Error(string.Format("Failed to read OOBE complete status, error code {0}",
                        Marshal.GetLastWin32Error()));
                }

                if (regState == WindowsSetupState.IMAGE_STATE_COMPLETE && _isOOBEComplete)
                {
                    SetupState = WindowsSetupState.CUSTOM_WINDOWS_OOBE_COMPLETE;
                } else if (regState == WindowsSetupState.IMAGE_STATE_COMPLETE && !_isOOBEComplete)
                {
                    SetupState = WindowsSetupState.CUSTOM_WINDOWS_OOBE_IN_PROGRESS;
                }
                else
                {
                    SetupState = regState;
                }
            }
            catch (Exception ex)
            {
                LOG.Error(string.Format("Error while trying to read setup state:{0}", ex));
                SetupState = WindowsSetupState.UNKNOWN;
            }
        }
    }
}
