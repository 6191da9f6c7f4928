namespace IXVEVO.SmartHealth.Consent
{
    /// <summary>
    /// Consent flags: the command line's -c values and the names of the registry values under the
    /// consent policy key.
    /// </summary>
    public enum ConsentFlagEnum
    {
        AllowSupport,
        AllowProductEnhancement,
        AllowMarketing,
        AllowTPEntitlements
    }

    public enum ConsentModel
    {
        Unknown,
        OldConsentModel,
        NewConsentModel
    }

    /// <summary>
    /// The consent rules DeviceFactory builds from the configuration.
    /// </summary>
    public enum DeviceType
    {
        LatmDevice,
        OldDevice,
        NewDevice,
        BuildIDNPIYear
    }

    interface IConsentDeterminer
    {
        ConsentResult DetermineConsent();
    }
}
