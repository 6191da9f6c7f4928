/*
 * Carries one BIOS WMI event's fields to subscribers of BiosEventMonitor; the three enum
 * properties hold Unknown when the event's text did not parse.
 */
using System;
using IXVEVO.SmartHealthLib.Enums;

namespace IXVEVO.SmartHealth.Bios
{
    class BiosWmiEventArgs : EventArgs
    {
        public string InstanceName { get; set; }
        public bool Active { get; set; }
        public string EventName { get; set; }
        public string BiosSettingName { get; set; }
        public BiosEventCategory Category { get; set; }
        public BiosEventSeverity Severity { get; set; }
        public BiosEventStatus Status { get; set; }
    }
}
