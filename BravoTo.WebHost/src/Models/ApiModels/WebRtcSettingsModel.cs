/*
 * Holds the WebRTC base and STUN URLs, the TURN servers, an optional RTP port range and limits on
 * received video.
 */
using BravoTo.Module.Domain.Enums;

namespace BravoTo.WebHost.Models.ApiModels
{
    public class WebRtcSettingsModel
    {
        public string BaseUrl { get; set; }
        public string StunUrl { get; set; }
        public WebRtcTurnServerModel[] TurnServers { get; set; }
        /// <summary>
        /// The start and end ports are kept whether or not UseRtpPortRange is set, and nothing
        /// checks their order.
        /// </summary>
        public bool UseRtpPortRange { get; set; }
        public int RtpStartPort { get; set; }
        public int RtpEndPort { get; set; }
        public int MaxVideoReceiveBitrateInKibts { get; set; }
        public WebRtcVideoResolution MaxVideoReceiveResolution {get;set;}
    }
}
