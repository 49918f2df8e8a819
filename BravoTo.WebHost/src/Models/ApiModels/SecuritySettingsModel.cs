/*
 * Three independent flags, each of which blocks one kind of access from the public URL.
 */
namespace BravoTo.WebHost.Models.ApiModels
{
    public class SecuritySettingsModel
    {
        public bool BlockPasswordLoginFromPublicUrl { get; set; }
        public bool BlockExternalLoginFromPublicUrl { get; set; }
        public bool BlockApiAccessFromPublicUrl { get; set; }
    }
}
