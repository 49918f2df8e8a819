/*
 * One WebRTC session: id and label, target studio, optional UTC start and expiration, and
 * participant details. It also has account indices (empty by default), video support, optional
 * dual-channel audio and talkback settings, and a multiple-connections flag.
 */
namespace BravoTo.Module.Core.Models
{
	public class WebRtcSessionInfo
	{
		public string? Id { get; set; }
		public string? Label { get; set; }
		public HybridStudioInfo? Device { get; set; }
		public DateTime? StartUtc { get; set; }
		public DateTime? ExpirationUtc { get; set; }
		public DateTime? CreatedLtc { get; set; }
		public string? Description { get; set; }
		public string? FullName { get; set; }
		public string? FirstName { get; set; }
		public string? LastName { get; set; }
		public string? Email { get; set; }
		public string? City { get; set; }
		public IEnumerable<int> AccountIndices { get; set; } = Enumerable.Empty<int>();
		public bool VideoSupport { get; set; }
		public WebRtcDualAudioChannelConfig? DualChannelAudio { get; set; }
		public bool AllowMultipleConnections { get; set; }
		public WebRtcTalkbackConfig? Talkback { get; set; }
	}
}
