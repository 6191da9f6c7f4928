/*
 * Grants Marketing consent when ConsentManager reports the AllowMarketing flag as set. An unset
 * flag or a thrown exception returns a result that is not granted, with ConsentType left at its
 * default.
 */
using IXVEVO.SmartHealthLib.Enums;
using System;

namespace IXVEVO.SmartHealth.Consent
{
    class MarketingConsentDeterminer : IConsentDeterminer
    {
        public ConsentResult DetermineConsent()
        {
            ConsentResult cr = new ConsentResult();

            try
            {
                if (ConsentManager.IsConsentFlagSet(ConsentFlagEnum.AllowMarketing))
                {
                    cr.IsConsentGranted = true;
                    cr.ConsentType = ConsentStatus.Marketing;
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
