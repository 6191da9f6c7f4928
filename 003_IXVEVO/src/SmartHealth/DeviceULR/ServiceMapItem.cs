/*
 * JSON model of one service map entry, holding a service name, its JWT and the server's public
 * key. Two entries are equal based on the name alone.
 */
using Newtonsoft.Json;

namespace IXVEVO.SmartHealth.DeviceULR
{
    class ServiceMapItem
    {
        /// <summary>
        /// Name
        /// </summary>
        [JsonProperty("service_name")]
        public string ServiceName { get; set; }

        [JsonProperty("service_jwt_token")]
        public string Jwt { get; set; }

        [JsonProperty("server_public_key")]
        public string ServerPublicKey { get; set; }

        /// <summary>
        /// Equals
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public override bool Equals(object obj)
        {
            // Requires the exact same runtime type, so a derived instance never equals a base one.
            // Names then compare ordinally and case-sensitively, and two null names count as
            // equal.
            if ((obj == null) || !this.GetType().Equals(obj.GetType()))
            {
                return false;
            }
            else
            {
                ServiceMapItem serviceMapItem = (ServiceMapItem)obj;

                return (ServiceName == serviceMapItem.ServiceName);
            }
        }
    }
}
