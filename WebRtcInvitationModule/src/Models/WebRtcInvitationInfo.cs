/*
 * Carries the recipient, link and label values substituted into templates; SendInvitation sets
 * QrContentId when the body has a QR placeholder.
 */
namespace WebRtcInvitationModule.Models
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
