/*
 * Supervisor with a name, an on-site function and an optional competition id.
 */
namespace BravoTo.Module.HybridDatabaseAccess.Models
{
    public class ThSupervisor
    {
        public int SupervisorId { get; set; }
        public int? CompetitionId { get; set; }
        public string SupervisorName { get; set; }
        public string OnSiteFunction { get; set; }
    }
}
