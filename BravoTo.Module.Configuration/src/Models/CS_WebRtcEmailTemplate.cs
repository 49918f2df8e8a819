/*
 * Subject and body templates for one studio's WebRTC e-mail, plus a UseInvitationManagerDefault
 * flag.
 */
namespace BravoTo.Module.Configuration.Models
{
    public class CS_WebRtcEmailTemplate
    {
        public string HybridDeviceId { get; set; }
        public int Studio { get; set; }
        public string SubjectTemplate { get; set; }
        public string BodyTemplate { get; set; }
        public bool UseInvitationManagerDefault { get; set; }
    }
}
