/*
 * Reports ActiveCare consent when ActiveCareNotificationWrapper says the consent was accepted. If
 * it was not, or the check throws, the result stays not granted.
 */
using IXVEVO.Notifications.ActiveCare;
using IXVEVO.SmartHealthLib.Enums;
using System;

namespace IXVEVO.SmartHealth.Consent
{
    class ActiveCareConsentDeterminer : IConsentDeterminer
    {
        public ConsentResult DetermineConsent()
        {
            // The result starts not granted, and ConsentType keeps its enum default unless the
            // check below succeeds.
            ConsentResult cr = new ConsentResult();

            try
            {
                if (ActiveCareNotificationWrapper.IsActiveCareConsentAccepted())
                {
                    cr.IsConsentGranted = true;
                    cr.ConsentType = ConsentStatus.ActiveCare;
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
