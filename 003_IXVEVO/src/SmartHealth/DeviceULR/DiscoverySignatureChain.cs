/*
 * JSON model of a discovery signature chain, mapped from snake_case keys. It holds the service
 * map's signature and a list of signing keys, each with public key, public key signature and final
 * strings.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace IXVEVO.SmartHealth.DeviceULR
{
    class DiscoverySignatureChain
    {
        [JsonProperty("service_map_signature")]
        public string ServiceMapSignature { get; set; }

        [JsonProperty("signing_keys")]
        public List<SigningKeys> SigningKeysArray { get; set; }

        public class SigningKeys
        {
            [JsonProperty("public_key")]
            public string PublicKey { get; set; }

            [JsonProperty("public_key_signature")]
            public string PublicKeySignature { get; set; }

            [JsonProperty("final")]
            public string Final { get; set; }
        }
    }
}
