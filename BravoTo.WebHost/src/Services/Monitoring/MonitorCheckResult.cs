namespace BravoTo.WebHost.Services.Monitoring
{
    /// <summary>
    /// One evaluated condition of a <see cref="IMonitorCheck"/>. Checks that cover multiple
    /// instances (e.g. one per hybrid device) return one result per instance, identified by
    /// <see cref="InstanceKey"/> so that an alert is sent for each affected instance.
    /// </summary>
    public class MonitorCheckResult
    {
        /// <summary>
        /// An empty key makes the service store state under the check key alone, which suits checks
        /// that report a single result.
        /// </summary>
        public string InstanceKey { get; set; } = "";

        public string InstanceDisplayName { get; set; } = "";

        public MonitorAlertLevel Level { get; set; }

        public string Message { get; set; }
    }
}
