/*
 * Holds the public server URL, the STUN and TURN servers (reusing the WebRTC TURN model), an RTP
 * port range and the webhook username and password.
 */
namespace BravoTo.WebHost.Models.ApiModels
{
    public class WhatsAppConnectionSettingsModel
    {
        public string PublicServerUrl { get; set; }
        public string StunUrl { get; set; }
        public WebRtcTurnServerModel[] TurnServers { get; set; }
        public bool UseRtpPortRange { get; set; }
        public int RtpStartPort { get; set; }
        public int RtpEndPort { get; set; }
        public string WebhookUsername { get; set; }
        public string WebhookPassword { get; set; }
    }
}
