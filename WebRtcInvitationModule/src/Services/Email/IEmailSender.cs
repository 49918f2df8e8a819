using WebRtcInvitationModule.Models;

namespace WebRtcInvitationModule.Services.Email
{
  /// <summary>
  /// One transport for outgoing mail (SMTP or Graph).
  /// </summary>
  public interface IEmailSender
  {
    Task<SendEmailResult> Send(SendEmailOptions options);
  }
}
