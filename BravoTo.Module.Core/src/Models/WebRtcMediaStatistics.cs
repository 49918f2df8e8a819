/*
 * WebRTC subclasses of the shared audio and video statistics that also carry the native library's
 * inbound and outbound stats objects.
 */
using WebRtcNativeSharp.Models;

namespace BravoTo.Module.Core.Models
{
	public class WebRtcAudioStatistics : AudioStatistics
	{
		public InboundAudioStats InboundStats { get; set; }
		public OutboundAudioStats OutboundStats { get; set; }
	}

	public class WebRtcVideoStatistics : VideoStatistics
	{
		public InboundVideoStats InboundStats { get; set; }
		public OutboundVideoStats OutboundStats { get; set; }
	}
}
