/*
 * Holds the input that SmtpEmailSender.Send builds a message from, and the success flag and error
 * text it returns.
 */
namespace WebRtcInvitationModule.Models
{
  public class SendEmailOptions
  {
    public string? TargetDisplayName { get; set; }
    public string? TargetMail { get; set; }
    public string? Subject { get; set; }
    public MimeKit.Text.TextFormat BodyFormat { get; set; }
    public string? BodyText { get; set; }
    /// <summary>
    /// The QR image is attached only when CreateQr is set, QrImageBytes is present and QrContentId
    /// is non-empty; the body refers to it through that content id.
    /// </summary>
    public bool CreateQr { get; set; }
    public byte[]? QrImageBytes { get; set; }
    public string? QrContentId { get; set; }
    public bool CreateSigLogo { get; set; }
    public byte[]? SigLogoImageBytes { get; set; }
    public string? SigLogoContentId { get; set; }
    /// <summary>
    /// Split at '/' into media type and subtype; for example, "image/jpeg" gives a resource named
    /// logo.jpeg.
    /// </summary>
    public string SigLogoContentType { get; set; } = "image/png";
    public byte[]? IcsAttachmentBytes { get; set; }
    public string? IcsAttachmentFileName { get; set; }
  }

  public class SendEmailResult
  {
    public bool Success { get; set; }
    /// <summary>
    /// Empty on success; on failure it carries the caught exception's message.
    /// </summary>
    public string ErrorMessage { get; set; } = string.Empty;
  }

}
