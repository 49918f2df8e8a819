/*
 * Talkback channel number with an optional label.
 */
namespace BravoTo.Module.Core.Models
{
	public class WebRtcTalkbackConfig
	{
		public int TalkbackChannel { get; set; }
		public string? Label { get; set; }
	}
}
