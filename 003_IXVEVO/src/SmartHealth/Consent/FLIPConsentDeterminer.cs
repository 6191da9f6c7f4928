/*
 * Grants FLIP consent when DeviceInformation reports the threshold BIOS key status as true. A
 * false status or any exception leaves the result not granted, with ConsentType at its enum
 * default.
 */
using IXVEVO.SmartHealthLib;
using IXVEVO.SmartHealthLib.Enums;
using System;

namespace IXVEVO.SmartHealth.Consent
{
    class FLIPConsentDeterminer : IConsentDeterminer
    {
        public ConsentResult DetermineConsent()
        {
            ConsentResult cr = new ConsentResult();

            try
            {
                if (DeviceInformation.GetThresholdBiosKeyStatus())
                {
                    cr.IsConsentGranted = true;
                    cr.ConsentType = ConsentStatus.FLIP;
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
