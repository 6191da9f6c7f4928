namespace IXVEVO.SmartHealth
{
    /// <summary>
    /// Custom commands the service accepts (Windows keeps 128-255 for a service's own commands).
    /// </summary>
    public enum LifeCycleState
    {
        /// <summary>
        /// Sent by the update task ("sc control daltador 128"): check for a newer service binary.
        /// </summary>
        BeginMonitoringUpdates = 128
    }
}
