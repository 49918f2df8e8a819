/*
 * Per-recipient values for an invitation: address, link, label, names and QR content ID.
 */
namespace BravoTo.Module.Core.Models
{
	public class WebRtcInvitationInfo
	{
		public string? TargetMail { get; set; }
		public string? Link { get; set; }
		public string? Label { get; set; }
		public string? FirstName { get; set; }
		public string? LastName { get; set; }
		public string? QrContentId { get; set; }
	}
}
