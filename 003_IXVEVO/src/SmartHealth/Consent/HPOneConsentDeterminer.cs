/*
 * Grants HPOne consent when DeviceInformation identifies the device as an HPOne device. Otherwise,
 * or if that check throws, the returned result is not granted and ConsentType keeps its default.
 */
using IXVEVO.SmartHealthLib;
using IXVEVO.SmartHealthLib.Enums;
using System;

namespace IXVEVO.SmartHealth.Consent
{
    class HPOneConsentDeterminer : IConsentDeterminer
    {
        public ConsentResult DetermineConsent()
        {
            ConsentResult cr = new ConsentResult();

            try
            {
                if (DeviceInformation.CheckIfHPOneDevice())
                {
                    cr.IsConsentGranted = true;
                    cr.ConsentType = ConsentStatus.HPOne;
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
