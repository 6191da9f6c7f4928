namespace IXVEVO.SmartHealthLib.Enums
{
    /// <summary>
    /// One value per consent determiner. The names are written to the registry and compared with
    /// entitlement names, so they are kept as the determiners name them.
    /// </summary>
    public enum ConsentStatus
    {
        Undefined,
        Support,
        Product,
        Marketing,
        AllowTpEntitlementChecks,
        ActiveCare,
        NewConsentModel,
        FLIP,
        HPOne,
        CPIN
    }

    /// <summary>
    /// Platform of the device, from its hardware ID; each has its own consent determiners.
    /// </summary>
    public enum SupportedPlatformTypes
    {
        Undefined,
        Consumer,
        Subscription,
        Commercial
    }

    /// <summary>
    /// How much of the analytics data class consent allows to collect.
    /// </summary>
    public enum AnalyticsConsentStatus
    {
        Undefined,
        None,
        AllowNecessary,
        All
    }

    /// <summary>
    /// Values of the BIOS WMI event properties; anything not known parses as Unknown.
    /// </summary>
    public enum BiosEventCategory
    {
        Unknown
    }

    public enum BiosEventSeverity
    {
        Unknown
    }

    public enum BiosEventStatus
    {
        Unknown
    }

    /// <summary>
    /// How a proxy entry was found: a fixed address, or from an auto-config script.
    /// </summary>
    public enum PolicyEnum
    {
        Static,
        Dynamic
    }

    /// <summary>
    /// Proxy method reported for the device.
    /// </summary>
    public enum MethodEnum
    {
        None,
        GPO,
        IE
    }
}
