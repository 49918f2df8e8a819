/*
 * WebRTC network settings: public URL, STUN server, optional TURN servers with credentials, an
 * optional RTP port range, and limits for received video bitrate in kilobits and resolution. Both
 * optional parts may be null.
 */
using BravoTo.Module.Domain.Enums;

namespace BravoTo.Module.Core.Models
{
    public class WebRtcSettings
    {
		public string? PublicUrl { get; set; }
		public string? StunServer { get; set; }
		public IEnumerable<WebRtcTurnServerSettings>? TurnServers { get; set; }
        public WebRtcRtpPortSettings? RtpPortSettings { get; set; }
		public int MaxVideoReceiveBitrateInKbits { get; set; }
		public WebRtcVideoResolution MaxVideoReceiveResolution { get; set; }

	}

	public class WebRtcTurnServerSettings
	{
		public string Url { get; set; }
		public string UserName { get; set; }
		public string Password { get; set; }
	}

	public class WebRtcRtpPortSettings
	{
        public bool UseSpecificPortRange { get; set; }

        public int MinPort { get; set; }

		public int MaxPort { get; set; }
	}
}
