/*
 * Sets SetupState straight from the ImageState registry value, parsed by enum name, with no OOBE
 * query. Any failure, such as a missing key or a name that matches no member, gives UNKNOWN.
 */
using System;
using log4net;

namespace IXVEVO.SmartHealthLib.SetupState
{
    class RegWindowsSetupStateCheck : WindowsSetupStateCheck
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(RegWindowsSetupStateCheck));

        private string SubKeyPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Setup\State";
        private string RegValueName = "ImageState";

        public RegWindowsSetupStateCheck()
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
                // Enum.Parse is case-sensitive here; text that matches no member throws and is
                // caught below.
                SetupState = (WindowsSetupState) Enum.Parse(typeof (WindowsSetupState), value);

            }
            catch (Exception ex)
            {
                LOG.Error(string.Format("Error while trying to read setup state:{0}", ex));
                SetupState = WindowsSetupState.UNKNOWN;
            }
        }
    }
}
