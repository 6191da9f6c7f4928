/*
 * Grants Product consent when ConsentManager reports the AllowProductEnhancement flag as set. If
 * the flag is clear or the lookup throws, the returned result is not granted and keeps the default
 * type.
 */
using IXVEVO.SmartHealthLib.Enums;
using System;

namespace IXVEVO.SmartHealth.Consent
{
    class ProductConsentDeterminer : IConsentDeterminer
    {
        public ConsentResult DetermineConsent()
        {
            ConsentResult cr = new ConsentResult();

            try
            {
                if (ConsentManager.IsConsentFlagSet(ConsentFlagEnum.AllowProductEnhancement))
                {
                    cr.IsConsentGranted = true;
                    cr.ConsentType = ConsentStatus.Product;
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
