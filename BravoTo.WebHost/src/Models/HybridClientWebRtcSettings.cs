/*
 * Holds the STUN server, any number of TURN servers with their credentials, and the limits on
 * received video that the hybrid PC clients apply to WebRTC.
 */
using BravoTo.Module.Domain.Enums;

namespace BravoTo.WebHost.Models
{
    /// <summary>
    /// The WebRTC settings sent to the hybrid PC clients ("SetWebRtcSettings").
    /// </summary>
    public class HybridClientWebRtcSettings
    {
        public string StunServer { get; set; }
        public IEnumerable<HybridClientTurnServer> TurnServers { get; set; }
        /// <summary>
        /// The bitrate is in kilobits per second.
        /// </summary>
        public int MaxVideoReceiveBitrateInKbits { get; set; }
        public WebRtcVideoResolution MaxVideoReceiveResolution { get; set; }
    }

    public class HybridClientTurnServer
    {
        public string Url { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
    }
}
