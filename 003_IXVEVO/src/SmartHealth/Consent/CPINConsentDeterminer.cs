/*
 * Grants CPIN consent only when an enrollment config file exists and CPIN support is switched on,
 * either by the manifest toggle equalling 1 or by the registry toggle.
 */
using IXVEVO.SmartHealth.Enrollment;
using IXVEVO.SmartHealthLib;
using IXVEVO.SmartHealthLib.Enums;
using System;

namespace IXVEVO.SmartHealth.Consent
{
    class CPINConsentDeterminer : IConsentDeterminer
    {
        public ConsentResult DetermineConsent()
        {
            ConsentResult cr = new ConsentResult();

            // A throw from any of the three checks jumps to the catch and leaves the result not
            // granted.
            try
            {
                //Check infra toggle and reg key and enroll config file
                if ((ConfigManager.GetInstance().ManifestObject.Configuration.CpinSupportToggle == 1 || DeviceInformation.RegCpinToggleOn()) && EnrollmentManager.EnrollConfigExist())
                {
                    cr.IsConsentGranted = true;
                    cr.ConsentType = ConsentStatus.CPIN;
                }
            }
            catch (Exception)
            {
                cr.IsConsentGranted = false;
            }
            return cr;
        }
    }
}
