/*
 * Holds oneshot settings read from JSON; the update-check interval is 168 hours unless the JSON
 * sets it, and the private setter can be filled because of JsonProperty.
 */
using IXVEVO.SmartHealthLib;
using Newtonsoft.Json;

namespace IXVEVO.SmartHealth
{
    /// <summary>
    /// Holds oneshot specific configuration
    /// </summary>
    class OneShotConfiguration
    {
        public static readonly string OneShotUpdateCheckInterval = "OneShotUpdateCheckInterval";
        public static readonly string OneShotNextUpdateCheckAllowed = "OneShotUpdateNextTimeAllowed";

        [JsonProperty]
        public int UpdateCheckInterval { get; private set; } = 168; // hours = 1 week
    }
}
