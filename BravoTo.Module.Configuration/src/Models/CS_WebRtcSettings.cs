/*
 * Server-wide WebRTC settings: base and STUN URLs, TURN servers, an optional RTP port range, and
 * limits on received video bitrate in kbit/s and resolution.
 */
using BravoTo.Module.Domain.Enums;

namespace BravoTo.Module.Configuration.Models
{
    public class CS_WebRtcSettings
    {
        public string BaseUrl { get; set; }
        public string StunUrl { get; set; }
        public CS_WebRtcTurnServerSettings[] TurnServers { get; set; }
        public bool UseRtpPortRange { get; set; }
        public int MinRtpPort { get; set; }
        public int MaxRtpPort { get; set; }
        public int MaxVideoReceiveBitrateInKbits { get; set; }
        public WebRtcVideoResolution MaxVideoReceiveResolution { get; set; }
    }

    /// <summary>
    /// One TURN server URL with its username and password; CS_WhatsAppConnectionSettings reuses
    /// this type for its own TURN list.
    /// </summary>
    public class CS_WebRtcTurnServerSettings
    {
        public string Url { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
    }
}
