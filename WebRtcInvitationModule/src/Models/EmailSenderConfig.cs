/*
 * Carries the sender settings read by WebRtcInvitationSender.CreateSender and SmtpEmailSender:
 * SMTP host, port, credentials and encryption flags, plus Graph API credentials.
 */
namespace WebRtcInvitationModule.Models
{
  public class EmailSenderConfig
  {
    public string? SmtpServerAddress { get; set; }
    public int SmtpServerPort { get; set; }
    public string? SenderDisplayName { get; set; }
    public string? SenderMail { get; set; }
    public string? SenderPassword { get; set; }
    public bool UseSslTlsEncryption { get; set; }
    public bool UseAuthentication { get; set; }
    public bool CheckCertificateRevocation { get; set; } = true;
    public string? GraphApiClientId { get; set; }
    public string? GraphApiTenantId { get; set; }
    public string? GraphApiAppSecret { get; set; }
    /// <summary>
    /// A value of 1 selects the Graph API sender; any other value selects SMTP.
    /// </summary>
    public int SendMethod { get; set; }
    public DateTime? ExpirationDate { get; set; }
  }
}
