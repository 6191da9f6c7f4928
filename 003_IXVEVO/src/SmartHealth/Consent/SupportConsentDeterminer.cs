/*
 * Grants Support consent when the AllowSupport flag is set in ConsentManager. A clear flag or an
 * exception during the check returns a result that is not granted, with ConsentType unchanged.
 */
using IXVEVO.SmartHealthLib.Enums;
using System;

namespace IXVEVO.SmartHealth.Consent
{
    class SupportConsentDeterminer : IConsentDeterminer
    {
        public ConsentResult DetermineConsent()
        {
            ConsentResult cr = new ConsentResult();

            try
            {
                if (ConsentManager.IsConsentFlagSet(ConsentFlagEnum.AllowSupport))
                {
                    cr.IsConsentGranted = true;
                    cr.ConsentType = ConsentStatus.Support;
                }
            }
            catch(Exception)
            {
                cr.IsConsentGranted = false;
            }
            return cr;
        }
    }
}
