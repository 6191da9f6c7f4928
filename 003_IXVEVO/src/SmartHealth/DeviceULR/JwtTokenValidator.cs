using log4net;
using Newtonsoft.Json;
using System;
using System.Linq;
using System.Text;

namespace IXVEVO.SmartHealth.DeviceULR
{
    /// <summary>
    /// Reads the claims of a service token. The token arrives inside the service map, whose
    /// signature chain VerifyNewEntitlements has checked, so a token is valid here when its claims
    /// can be read and it has not expired.
    /// </summary>
    class JwtTokenValidator
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(JwtTokenValidator));
        private readonly string token;

        public JwtTokenValidator(string token)
        {
            this.token = token;
        }

        /// <summary>
        /// The token's entitlements, each followed by ';', or an empty string when it cannot be read.
        /// </summary>
        public string DecodeEntitlements()
        {
            JwtTokenPayload payload = Decode();
            return payload?.ServiceName == null ? string.Empty : string.Concat(payload.ServiceName.Select(e => e + ";"));
        }

        public bool ValidateToken(out JwtTokenPayload payload)
        {
            payload = Decode();
            if (payload == null)
            {
                return false;
            }
            if (DateTimeOffset.FromUnixTimeSeconds(payload.Expiry) <= DateTimeOffset.UtcNow)
            {
                LOG.Info("Token has expired");
                return false;
            }
            return true;
        }

        private JwtTokenPayload Decode()
        {
            try
            {
                // header.payload.signature, each part base64url without padding
                string part = token.Split('.')[1].Replace('-', '+').Replace('_', '/');
                part = part.PadRight(part.Length + (4 - part.Length % 4) % 4, '=');
                return JsonConvert.DeserializeObject<JwtTokenPayload>(Encoding.UTF8.GetString(Convert.FromBase64String(part)));
            }
            catch (Exception ex)
            {
                LOG.Error("Unable to decode token: " + ex.Message);
                return null;
            }
        }
    }
}
