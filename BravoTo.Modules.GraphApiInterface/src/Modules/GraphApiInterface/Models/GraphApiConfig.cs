/*
 * Client credentials that GraphApiClient's constructor requires to be non-empty, otherwise
 * throwing ArgumentException.
 */
namespace BravoTo.Modules.GraphApiInterface.Models
{
    public class GraphApiConfig
    {
        public string AppId { get; set; }

        public string TenantId { get; set; }

        public string AppSecret { get; set; }
    }
}
