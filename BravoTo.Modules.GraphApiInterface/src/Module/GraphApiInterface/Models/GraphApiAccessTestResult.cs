/*
 * Result shapes for the Graph access self-test: one record per probed area (tenant, users,
 * calendar) under an overall result. The nested records are created with the parent, so the test
 * can fill them in without null checks.
 */
namespace BravoTo.Module.GraphApiInterface.Models
{
    public class GraphApiAccessTestResult
    {
        /// <summary>
        /// GraphApiClient.TestApiAccess sets this false only when its client is null; probe
        /// failures show up in the nested results.
        /// </summary>
        public bool Success { get; set; }

        public string? GlobalErrorMessage { get; set; }
		public GraphApiTenantAccessResult TenantResult { get; set; } = new GraphApiTenantAccessResult();
        public GraphApiUserAccessResult UserResult { get; set; } = new GraphApiUserAccessResult();
		public GraphApiCalendarAccessResult CalendarResult { get; set; } = new GraphApiCalendarAccessResult();
	}

    public class GraphApiTenantAccessResult
    {
        public bool Success { get; set; }

        public string? ErrorMessage { get; set; }

        public string? TenantName { get; set; }
    }

    public class GraphApiUserAccessResult
    {
        public bool Success { get; set; }

        public string? ErrorMessage { get; set; }

        public int UserCount { get; set; }
    }

    public class GraphApiCalendarAccessResult
    {
        public bool Success { get; set; }

        public string? ErrorMessage { get; set; }

		public int CalendarEntriesCount { get; set; }
	}
}
