/*
 * Holds per-invitation email content settings (subject, body, calendar attachment, signature and
 * language options), carried as InvitationDto.EmailOverride.
 */
namespace WebRtcInvitationModule.Models
{
  public class EmailContentDto
  {
    public string? Subject { get; set; }
    public string? Body { get; set; }
    /// <summary>
    /// The calendar option and signature divider start on, and the signature logo height starts at
    /// 28.
    /// </summary>
    public bool IcsEnabled { get; set; } = true;
    public string? IcsButtonLabel { get; set; }
    public bool SigEnabled { get; set; }
    public int? SigTextSize { get; set; }
    public string? SigLogoUrl { get; set; }
    public int SigLogoHeight { get; set; } = 28;
    public string? SigName { get; set; }
    public string? SigContact { get; set; }
    public bool SigDivider { get; set; } = true;
    public string? SignatureId { get; set; }
    public string? FallbackLang { get; set; }
    public string? Lang { get; set; }
    public bool HideSignature { get; set; }
  }
}
