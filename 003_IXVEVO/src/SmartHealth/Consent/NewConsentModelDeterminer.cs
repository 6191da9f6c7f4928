/*
 * Grants NewConsentModel consent when the shared ConsentManager instance reports that the new
 * consent model is in use. Otherwise, including when GetInstance or the check throws, the result
 * stays not granted.
 */
using IXVEVO.SmartHealthLib.Enums;
using System;

namespace IXVEVO.SmartHealth.Consent
{
    class NewConsentModelDeterminer : IConsentDeterminer
    {
        public ConsentResult DetermineConsent()
        {
            ConsentResult cr = new ConsentResult();

            try
            {
                if (ConsentManager.GetInstance().IsNewConsentModel())
                {
                    cr.IsConsentGranted = true;
                    cr.ConsentType = ConsentStatus.NewConsentModel;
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
