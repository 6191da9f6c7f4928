/*
 * Defines the kinds of incident a monitored item reports, the immutable Incident pairing that kind
 * with the item's name, and the event arguments WatchedApp raises on token expiry or after its
 * enrollment wait.
 */
using System;

namespace IXVEVO.Watcher
{
    enum INCIDENT_TYPE
    {
        UNKNOWN_INCIDENT,
        FILE_MISSING,
        FILE_CHANGED,
        FILE_CREATED
    }

    /// <summary>
    /// What happened to a monitored item, and to which one.
    /// </summary>
    class Incident
    {
        public INCIDENT_TYPE Type { get; }

        public string ItemName { get; }

        public Incident(INCIDENT_TYPE type, string itemName)
        {
            Type = type;
            ItemName = itemName;
        }

        public override string ToString()
        {
            return $"{Type} {ItemName}";
        }
    }

    class TokenExpiredEventArgs : EventArgs
    {
        /// <summary>
        /// WatchedApp fills this with the token's service names joined by semicolons, or an empty
        /// string when there are none.
        /// </summary>
        public string EntitlementName { get; }

        public TokenExpiredEventArgs(string entitlementName)
        {
            EntitlementName = entitlementName;
        }
    }

    class OnEnrollmentCheckEventArgs : EventArgs
    {
        public string ClientAppName { get; }

        public OnEnrollmentCheckEventArgs(string clientAppName)
        {
            ClientAppName = clientAppName;
        }
    }
}
