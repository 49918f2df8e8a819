/*
 * Turns an invitation template and recipient data into an HTML email and passes it to a sender
 * chosen from the configuration. SendInvitation creates a QR code and content id when the body
 * contains the QR placeholder. It fills the subject as plain text and the body as encoded HTML. It
 * then passes SendEmailOptions to the sender returned by CreateSender.
 */
using Microsoft.Extensions.Logging;
using MimeKit.Text;
using System;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using WebRtcInvitationModule.Models;

namespace WebRtcInvitationModule.Services.Email
{
  public class WebRtcInvitationSender
  {
    /// <summary>
    /// Used to create a typed logger for each sender instance.
    /// </summary>
    readonly ILoggerFactory _loggerFactory;

    public WebRtcInvitationSender(ILoggerFactory loggerFactory)
    {
      _loggerFactory = loggerFactory;
    }

    // --- Helper methods for template processing ---
    private static string EncodeSubjectTemplate(string template, WebRtcInvitationInfo invitationInfo)
    {
      // The subject is plain text, so neither the template nor the subject values are encoded;
      // line breaks are dropped so the subject stays one line.
      return template
          .Replace("\n", "")
          .Replace("\r", "")
          .Replace("{FNA}", invitationInfo.FirstName)
          .Replace("{LNA}", invitationInfo.LastName)
          .Replace("{LBL}", invitationInfo.Label)
          .Replace("{SIG}", "")
          .Replace("{LNK}", "");
    }

    /// <summary>
    /// The template is HTML-encoded first; placeholder tokens contain no characters that encoding
    /// changes, so they still match afterwards. Inserted values are encoded separately, while the
    /// tags added here stay unescaped; for example, a first name "A&amp;B" becomes "A&amp;amp;B".
    /// </summary>
    private static string EncodeBodyTemplate(string template, WebRtcInvitationInfo invitationInfo)
    {
      return WebUtility
          .HtmlEncode(template)
          .Replace("\n", "<br/>")
          .Replace("\r", "")
          .Replace("{FNA}", WebUtility.HtmlEncode(invitationInfo.FirstName))
          .Replace("{LNA}", WebUtility.HtmlEncode(invitationInfo.LastName))
          .Replace("{LBL}", WebUtility.HtmlEncode(invitationInfo.Label))
          .Replace("{SIG}", "")
          .Replace("{LNK}", "<br/><a href=\"" + WebUtility.HtmlEncode(invitationInfo.Link) + "\">Open Link</a><br/><br/>")
          .Replace("{QRC}", invitationInfo.QrContentId != null ? $"<br/><a href=\"{WebUtility.HtmlEncode(invitationInfo.Link)}\"><img src='cid:{WebUtility.HtmlEncode(invitationInfo.QrContentId)}' width='150' height='150'/></a>" : "");
    }

    // --- Refactored SendInvitation ---
    public async Task<SendEmailResult> SendInvitation(EmailSenderConfig emailSenderConfig, WebRtcInvitationTemplate template, WebRtcInvitationInfo invitationInfo)
    {
      // A missing config or missing recipient data returns a failure without building a message.
      if (emailSenderConfig == null || invitationInfo == null)
      {
        return new SendEmailResult { Success = false, ErrorMessage = "Empty config." };
      }

      // Generate QR code if needed
      byte[]? qrCodeBytes = null;
      // Only the body template is checked for the QR placeholder.
      var hasQrTemplate = template.BodyTemplate.Contains(WebRtcInvitationTemplate.QrReplaceString);
      if (hasQrTemplate)
      {
        qrCodeBytes = QRHelper.GenerateQr(invitationInfo.Link ?? "");
        // Sets QrContentId on the caller's invitationInfo so the body encoder can reference the
        // image; the id is 32 hex digits followed by @webrtc-invite.
        invitationInfo.QrContentId = Guid.NewGuid().ToString("N") + "@webrtc-invite";
      }

      // Build subject and body
      var subject = WebRtcInvitationSender.EncodeSubjectTemplate(template.SubjectTemplate, invitationInfo);
      var body = WebRtcInvitationSender.EncodeBodyTemplate(template.BodyTemplate, invitationInfo);


      // Prepare and send
      var options = new SendEmailOptions
      {
        TargetDisplayName = invitationInfo.FirstName + " " + invitationInfo.LastName,
        TargetMail = invitationInfo.TargetMail!,
        Subject = subject,
        BodyFormat = TextFormat.Html,
        BodyText = body,
        QrImageBytes = qrCodeBytes,
        QrContentId = invitationInfo.QrContentId,
        CreateQr = hasQrTemplate
      };

      // A new sender is created for each invitation.
      return await CreateSender(emailSenderConfig).Send(options);
    }

    /// <summary>
    /// SendMethod 1 selects the Graph API sender; any other value, including 0, selects SMTP.
    /// </summary>
    public IEmailSender CreateSender(EmailSenderConfig emailSenderConfig)
    {
      IEmailSender emailSender;
      // --- Use MailKit SMTP client ---
      if (emailSenderConfig.SendMethod != 1)
        emailSender = new SmtpEmailSender(emailSenderConfig, _loggerFactory.CreateLogger<SmtpEmailSender>());

      // --- Use Graph API ---
      else
        emailSender = new GraphApiEmailSender(emailSenderConfig, _loggerFactory.CreateLogger<GraphApiEmailSender>());

      return emailSender;
    }

  }
}
