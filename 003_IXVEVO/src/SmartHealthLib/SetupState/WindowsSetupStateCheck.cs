/*
 * Abstract holder of the last computed setup state: subclasses fill SetupState in
 * UpdateCurrentWindowsSetupState. The IMAGE_STATE_ names are parsed from registry text, and
 * RegApiSetupStateCheck assigns the CUSTOM_ names.
 */
using log4net;

namespace IXVEVO.SmartHealthLib.SetupState
{
    abstract class WindowsSetupStateCheck
    {
        public enum WindowsSetupState
        {
            IMAGE_STATE_COMPLETE,
            IMAGE_STATE_UNDEPLOYABLE,
            IMAGE_STATE_GENERALIZE_RESEAL_TO_OOBE,
            IMAGE_STATE_GENERALIZE_RESEAL_TO_AUDIT,
            IMAGE_STATE_SPECIALIZE_RESEAL_TO_OOBE,
            IMAGE_STATE_SPECIALIZE_RESEAL_TO_AUDIT,
            UNKNOWN,
            CUSTOM_WINDOWS_OOBE_IN_PROGRESS,
            CUSTOM_WINDOWS_OOBE_COMPLETE
        }

        private static readonly ILog LOG = LogManager.GetLogger(typeof(WindowsSetupStateCheck));

        public WindowsSetupState SetupState { get; protected set; }

        public abstract void UpdateCurrentWindowsSetupState();
    }
}
