/*
 * WhatsApp server connection settings: public URL, STUN URL, TURN servers of the type shared with
 * WebRTC, an optional RTP port range, and webhook username and password.
 */
namespace BravoTo.Module.Configuration.Models
{
    public class CS_WhatsAppConnectionSettings
    {
        public string PublicServerUrl { get; set; }
        public string StunUrl { get; set; }
        public CS_WebRtcTurnServerSettings[] TurnServers { get; set; }
        public bool UseRtpPortRange { get; set; }
        public int MinRtpPort { get; set; }
        public int MaxRtpPort { get; set; }
        public string WebhookUsername { get; set; }
        public string WebhookPassword { get; set; }
    }
}
