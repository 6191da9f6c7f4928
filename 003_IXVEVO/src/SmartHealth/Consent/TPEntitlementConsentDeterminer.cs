/*
 * Grants AllowTpEntitlementChecks consent when the shared ConsentManager's TP entitlements value
 * is true. A false value or any exception from GetInstance or the lookup leaves the result not
 * granted.
 */
using IXVEVO.SmartHealthLib.Enums;
using System;

namespace IXVEVO.SmartHealth.Consent
{
    class TPEntitlementConsentDeterminer : IConsentDeterminer
    {
        public ConsentResult DetermineConsent()
        {
            ConsentResult cr = new ConsentResult();

            try
            {

                if (ConsentManager.GetInstance().GetTPEntitlementsValue())
                {
                    cr.IsConsentGranted = true;
                    cr.ConsentType = ConsentStatus.AllowTpEntitlementChecks;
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
