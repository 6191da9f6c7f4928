using IXVEVO.SmartHealth.DeviceULR;

namespace IXVEVO.SmartHealthLib
{
    /// <summary>
    /// Outcome of one discovery query: which PIN the request carried, the HTTP status (0 when no
    /// exchange finished) and the parsed payload (only for a 200 response).
    /// </summary>
    internal class DeviceURLResponseResult
    {
        public ULRRequestType RequestAuthority { get; set; }

        public int ResponseCode { get; set; }

        public DeviceULRResponsePayload ResponsePayload { get; set; }
    }
}
