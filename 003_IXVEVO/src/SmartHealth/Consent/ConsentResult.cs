/*
 * Pairs a granted flag with the consent type that granted it.
 */
using IXVEVO.SmartHealthLib.Enums;

namespace IXVEVO.SmartHealth.Consent
{
    class ConsentResult
    {
        public bool IsConsentGranted { get; set; }

        public ConsentStatus ConsentType { get; set; }
    }
}
