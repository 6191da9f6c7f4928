/*
 * Carries the consent set from a monitoring pass to ConsentChanged subscribers. It stores the same
 * set instance it is given.
 */
using Newtonsoft.Json;
using IXVEVO.SmartHealthLib;
using IXVEVO.SmartHealthLib.Enums;
using System;
using System.Collections.Generic;
using IXVEVO.SmartHealthLib.Utils;

namespace IXVEVO.SmartHealth.Consent
{
    internal class ConsentChangeEventArgs : EventArgs
    {
        public ConsentChangeEventArgs(HashSet<ConsentStatus> newConsentRecord)
        {
            NewConsent = newConsentRecord;
        }

        public HashSet<ConsentStatus> NewConsent { get; }
    }
}
