/*
 * Organization details from GraphApiClient.ParseTenant; FullName holds the first verified domain
 * name, if any.
 */
namespace BravoTo.Modules.GraphApiInterface.Models
{
    public class MsTenant
    {
        public string Id { get; set; }

        public string? DisplayName { get; set; }
        public string? FullName { get; set; }
        public string? TenantType { get; set; }
    }
}
