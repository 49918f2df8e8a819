/*
 * Teams connection settings: server URL, media FQDN, certificate string, internal and public media
 * ports, and a skip-reachability-test flag.
 */
namespace BravoTo.Module.Configuration.Models
{
    public class CS_TeamsConnection
    {
        public string ServerUrl { get; set; }
        public string MediaFqdn { get; set; }
        public string Certificate { get; set; }
        public int InternalMediaPort { get; set; }
        public int PublicMediaPort { get; set; }
        public bool SkipLocalServerUrlReachableTest { get; set; }
    }
}
