namespace IXVEVO.SmartHealth.DeviceULR
{
    /// <summary>
    /// The PIN a discovery query is made with: the customer's (enrollment file) or the device's.
    /// </summary>
    enum ULRRequestType
    {
        DPIN,
        CPIN
    }
}
