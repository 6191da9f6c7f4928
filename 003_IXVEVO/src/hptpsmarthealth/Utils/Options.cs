using CommandLine;
using IXVEVO.SmartHealth.Consent;
using System;
using System.Collections.Generic;

namespace hptpsmarthealth.Utils
{
    class Options
    {
        /// <summary>
        /// With no explicit values these members get 0, 1, 2, 3, so Install is 0 and the members do
        /// not behave as independent bit flags.
        /// </summary>
        [Flags]
        public enum ActionFlagEnum { Install, Uninstall, Start, WaitForOOBE}
        [Flags]
        public enum ManagedEnum { NotSet, IsManaged, NotManaged}

        [Option('c', "consent", Required = false, HelpText = "Accepted values = 'AllowSupport', 'AllowProductEnhancement', 'AllowMarketing' ")]
        public IEnumerable<ConsentFlagEnum> Consent { get; set; }

        /// <summary>
        /// When the action option is left out, Start is used.
        /// </summary>
        [Option('a', "action", Default = ActionFlagEnum.Start, Required = false, HelpText = "Accepted values = 'Install', 'Uninstall'")]
        public ActionFlagEnum Action { get; set; }

        /// <summary>
        /// Surerun Flag - always true if surerun detected. Surerun specific steps are skipped if false. For example in non-surerun, in HKCU instead of HKLM.
        /// </summary>
        [Option('s', "surerun", Required = false, Default = false)]
        public bool SureRunFlag { get; set; }

        // managed state
        [Option('m', "managed", Default = ManagedEnum.NotSet, Required = false)]
        public ManagedEnum ManagedState { get; set; }
    } 
}
