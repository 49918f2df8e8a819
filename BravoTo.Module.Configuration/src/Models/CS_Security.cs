/*
 * Three flags, each blocking one access kind from the public URL: password login, external login,
 * API.
 */
namespace BravoTo.Module.Configuration.Models
{
    public class CS_Security
    {
        public bool BlockPasswordLoginFromPublicUrl { get; set; }
        public bool BlockExternalLoginFromPublicUrl { get; set; }
        public bool BlockApiAccessFromPublicUrl { get; set; }
    }
}
