using IXVEVO.SmartHealth.DeviceULR;
using Newtonsoft.Json;
using System.Collections.Generic;

namespace IXVEVO.SmartHealthLib
{
    /// <summary>
    /// Body of a discovery response: the service map and the signature chain that vouches for it.
    /// Two payloads are equal when their content is, so an unchanged response does not reload the
    /// watcher.
    /// </summary>
    internal class DeviceULRResponsePayload
    {
        [JsonProperty("service_map_data")]
        public List<ServiceMapItem> ServiceMapData { get; set; } = new List<ServiceMapItem>();

        [JsonProperty("discovery_signature_history")]
        public DiscoverySignatureChain DiscoverySignatureHistory { get; set; }

        public static DeviceULRResponsePayload Deserialize(string content)
        {
            return JsonConvert.DeserializeObject<DeviceULRResponsePayload>(content);
        }

        public override bool Equals(object obj)
        {
            if ((obj == null) || !this.GetType().Equals(obj.GetType()))
            {
                return false;
            }
            return JsonConvert.SerializeObject(this) == JsonConvert.SerializeObject(obj);
        }

        public override int GetHashCode()
        {
            return JsonConvert.SerializeObject(this).GetHashCode();
        }
    }
}
