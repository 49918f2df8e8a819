/*
 * Defines an invitation subject and body, with placeholder tokens that WebRtcInvitationSender
 * replaces with recipient names, label, link and a QR image.
 */
using MimeKit;

namespace WebRtcInvitationModule.Models
{
  public class WebRtcInvitationTemplate
  {
    public const string LinkReplaceString = "{LNK}";
    public const string SignatureReplaceString = "{SIG}";
    public const string FirstNameReplaceString = "{FNA}";
    public const string LastNameReplaceString = "{LNA}";
    public const string LabelReplaceString = "{LBL}";
    public const string QrReplaceString = "{QRC}";
    public string SubjectTemplate { get; set; } = string.Empty;
    public string BodyTemplate { get; set; } = string.Empty;

    /// <summary>
    /// One shared static instance, so assigning its properties changes the default for every caller
    /// that uses it.
    /// </summary>
    public static readonly WebRtcInvitationTemplate DefaultTemplate = new WebRtcInvitationTemplate
    {
      SubjectTemplate = "WebRTC Email Invitation - {LBL}",
      BodyTemplate = "Dear {FNA} {LNA}\n\nUnder the following link you can connect to our studio system via audio and video with any modern web browser.\n{LNK}Just contact us if you have any questions.\nBest regards\n{SIG}{QRC}\n"
    };
  }

}
