using Newtonsoft.Json;
using System.Collections.Generic;

namespace IXVEVO.SmartHealth.DeviceULR
{
    /// <summary>
    /// Claims of a service token from the discovery map: the entitlements it grants, the tenant
    /// and its settings, who issued it and when it expires (seconds since 1970, UTC).
    /// </summary>
    class JwtTokenPayload
    {
        [JsonProperty("service_name")]
        public List<string> ServiceName { get; set; }

        [JsonProperty("config")]
        public TokenConfig Config { get; set; } = new TokenConfig();

        [JsonProperty("tenant_id")]
        public string TenantId { get; set; }

        [JsonProperty("authority")]
        public string Authority { get; set; }

        [JsonProperty("exp")]
        public long Expiry { get; set; }

        public class TokenConfig
        {
            [JsonProperty("allowed_domains")]
            public List<string> AllowedDomains { get; set; } = new List<string>();
        }
    }
}
