/*
 * Sends one HTML email over SMTP with MailKit, using the sender settings given at construction.
 * Send builds a MIME message with optional inline QR and logo images and a calendar attachment. It
 * then connects, authenticates if configured, sends and disconnects. Each stage maps its known
 * failures to an exception with a user-facing message. The outer catch turns any exception into a
 * failed SendEmailResult, so callers get errors through the result rather than as thrown
 * exceptions.
 */
using MailKit.Net.Smtp;
using MailKit.Security;
using Microsoft.Extensions.Logging;
using MimeKit;
using MimeKit.Text;
using System.Net.Sockets;
using WebRtcInvitationModule.Models;

namespace WebRtcInvitationModule.Services.Email
{
  public class SmtpEmailSender : IEmailSender
  {
    private readonly ILogger<SmtpEmailSender> _logger;
    private readonly EmailSenderConfig _config;

    public SmtpEmailSender(EmailSenderConfig config, ILogger<SmtpEmailSender> logger)
    {
      _logger = logger;
      // A null config is rejected at construction, before any send is attempted.
      _config = config ?? throw new ArgumentNullException(nameof(config));
    }

    public async Task<SendEmailResult> Send(SendEmailOptions options)
    {
      // Null options, or an empty recipient or subject, return a failure without touching the
      // network.
      if (options == null ||
          string.IsNullOrEmpty(options.TargetMail) ||
          string.IsNullOrEmpty(options.Subject))
      {
        return new SendEmailResult { Success = false, ErrorMessage = "Empty config" };
      }

      try
      {
        var email = new MimeMessage();

        email.From.Add(new MailboxAddress(_config.SenderDisplayName, _config.SenderMail));
        email.To.Add(new MailboxAddress(options.TargetDisplayName, options.TargetMail));
        email.Subject = options.Subject;

        // --- Build body ---
        var builder = new BodyBuilder();

        // Inline images are linked resources; the HTML body shows them through cid: references
        // that match the content id.
        if (options.CreateQr && options.QrImageBytes != null && !string.IsNullOrEmpty(options.QrContentId))
        {
          var qrImage = builder.LinkedResources.Add("qr.bmp", options.QrImageBytes, new ContentType("image", "bmp"));
          qrImage.ContentId = options.QrContentId;
        }

        if (options.CreateSigLogo && options.SigLogoImageBytes != null && !string.IsNullOrEmpty(options.SigLogoContentId))
        {
          var sigParts = options.SigLogoContentType.Split('/');
          var sigType = sigParts.Length > 0 ? sigParts[0] : "image";
          var sigSubType = sigParts.Length > 1 ? sigParts[1] : "png";
          var sigLogoImage = builder.LinkedResources.Add("logo." + sigSubType, options.SigLogoImageBytes, new ContentType(sigType, sigSubType));
          sigLogoImage.ContentId = options.SigLogoContentId;
        }

        if (options.IcsAttachmentBytes != null && !string.IsNullOrEmpty(options.IcsAttachmentFileName))
        {
          // The calendar data is added as a regular attachment of type text/calendar.
          builder.Attachments.Add(options.IcsAttachmentFileName, options.IcsAttachmentBytes, new ContentType("text", "calendar"));
        }

        // BodyText is always placed as the HTML part of the message.
        builder.HtmlBody = options.BodyText;
        email.Body = builder.ToMessageBody();

        // --- Send Email ---
        var sslTls = _config.UseSslTlsEncryption
          ? (_config.SmtpServerPort == 465 ? SecureSocketOptions.SslOnConnect : SecureSocketOptions.StartTls)
          : SecureSocketOptions.None;
        // Declared with using, so the client is disposed even when a later stage throws.
        using var smtp = new SmtpClient();

        try
        {
          // Set before connecting, because the certificate check happens during the TLS handshake.
          smtp.CheckCertificateRevocation = _config.CheckCertificateRevocation;
          // Uses the mode chosen above: with encryption, port 465 gets SslOnConnect and any other
          // port (for example 587) gets StartTls; without encryption the mode is None.
          await smtp.ConnectAsync(_config.SmtpServerAddress, _config.SmtpServerPort, sslTls);
        }
        catch (SocketException ex)
        {
          // A socket error means the host or port cannot be reached; the message points to a
          // possible port mismatch.
          _logger.LogWarning(ex, "Unable to connect to SMTP server ({Server}:{Port}).", _config.SmtpServerAddress, _config.SmtpServerPort);
          throw new Exception("Unable to connect to SMTP server.\nThe server may not support the selected port.", ex);
        }
        catch (TimeoutException ex)
        {
          _logger.LogWarning(ex, "SMTP server did not answer ({Server}:{Port}).", _config.SmtpServerAddress, _config.SmtpServerPort);
          throw new Exception("The requested resource does not answer.\nPlease try again in a few seconds.", ex);
        }

        try
        {
          // Without UseAuthentication, the message is sent without logging in.
          if (_config.UseAuthentication)
          {
            await smtp.AuthenticateAsync(_config.SenderMail, _config.SenderPassword);
          }
        }
        catch (AuthenticationException ex)
        {
          // Matches the server's reply text, so only the two known 5.7.139 replies get specific
          // hints; any other authentication failure falls through to the address hint.
          if (ex.Message.Contains("5.7.139 Authentication unsuccessful, the user credentials were incorrect"))
          {
            _logger.LogWarning(ex, "Authentication unsuccessful. Wrong or missing password.");
            throw new Exception("Authentication unsuccessful. Please check your password.", ex);
          }
          else if (ex.Message.Contains("5.7.139 Authentication unsuccessful, the request did not meet the criteria to be authenticated successfully. Contact your administrator."))
          {
            _logger.LogWarning(ex, "Authentication unsuccessful. 2-Factor-Authentication active.");
            throw new Exception("Authentication unsuccessful.\nThe email address you have selected for sending may use two-factor authentication.", ex);
          }
          _logger.LogWarning(ex, "Authentication unsuccessful. Incomplete email address.");
          throw new Exception("Authentication unsuccessful.\nPlease check your email address.", ex);
        }
        catch (NotSupportedException ex)
        {
          // A NotSupportedException during authentication is reported as a connection failure,
          // with a hint to enable encryption.
          _logger.LogWarning(ex, "Connection unsuccessful.");
          throw new Exception("No connection to the server could be established. Consider using encryption.\nNote: an error may occur if the email address you have selected uses two-factor authentication.");
        }

        try
        {
          var response = await smtp.SendAsync(email);
          _logger.LogDebug("Email to {Target} sent. Response: {Response}", options.TargetMail, response);
        }
        catch (MailKit.Net.Smtp.SmtpProtocolException ex)
        {
          // A protocol error while sending is reported as the server requiring authentication.
          _logger.LogWarning(ex, "Unchecked authentication.");
          throw new Exception("Your email provider uses authentication.\nPlease tick the checkbox and enter your full login details to connect to the server.", ex);
        }

        // Passing true sends QUIT before closing; this is reached only after a successful send.
        await smtp.DisconnectAsync(true);

        return new SendEmailResult
        {
          Success = true,
          ErrorMessage = ""
        };
      }
      catch (Exception ex)
      {
        // Every exception, including those rethrown by the stages above, ends here and its message
        // becomes the returned ErrorMessage.
        _logger.LogError(ex, "Send Email to {Target} with subject {Subject} failed.", options.TargetMail, options.Subject);
        return new SendEmailResult { Success = false, ErrorMessage = ex.Message };
      }
    }
  }
}
