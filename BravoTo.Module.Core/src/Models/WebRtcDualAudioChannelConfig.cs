/*
 * Optional labels for two audio channels.
 */
namespace BravoTo.Module.Core.Models
{
	public class WebRtcDualAudioChannelConfig
	{
		public string? Channel1Label { get; set; }
		public string? Channel2Label { get; set; }
	}
}
