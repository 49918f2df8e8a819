/*
 * Sends one HTML email over SMTP with MailKit and reports the outcome as a SendEmailResult instead
 * of throwing. Send checks the options and builds a MIME message from the configured sender, the
 * target and up to three optional parts: an inline QR image, an inline logo and a calendar
 * attachment. It then connects, optionally authenticates, sends and disconnects. Each of those
 * steps turns typical MailKit failures into an Exception with a user-facing message, and the outer
 * catch logs any exception and returns its message as ErrorMessage.
 */
using BravoTo.Module.Core.Models;
using MailKit.Net.Smtp;
using MailKit.Security;
using MimeKit;
using Serilog;
using System;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace BravoTo.Module.Core.Services.Email
{
    public class EmailSender : IEmailSender
    {
        private readonly ILogger _logger;

        private readonly EmailSenderConfig _config;


        public EmailSender(EmailSenderConfig config, ILogger logger)
        {
            _logger = logger;
            // A null config fails construction; the logger is stored as given and called directly
            // in Send.
            _config = config ?? throw new ArgumentNullException(nameof(config));
        }

        public async Task<SendEmailResult> Send(SendEmailOptions options)
        {
            // Missing options, target address or subject returns a failure result before any
            // message is built or any connection is made.
            if (options == null || string.IsNullOrEmpty(options.TargetMail) || string.IsNullOrEmpty(options.Subject))
            {
                return new SendEmailResult { Success = false, ErrorMessage = "Empty config" };
            }

            try
            {
                var email = new MimeMessage();
                email.From.Add(new MailboxAddress(_config.SenderDisplayName, _config.SenderMail));
                email.To.Add(new MailboxAddress(options.TargetDisplayName, options.TargetMail));

                email.Subject = options.Subject;
                var bodyBuilder = new BodyBuilder();

                // Attach embedded QR image
                if (options.CreateQr && options.QrImageBytes != null && !string.IsNullOrEmpty(options.QrContentId))
                {
                    // Added as a linked resource rather than an attachment, so the HTML body can
                    // show it inline by referring to QrContentId.
                    var qrImage = bodyBuilder.LinkedResources.Add("qr.bmp", options.QrImageBytes, new ContentType("image", "bmp"));
                    qrImage.ContentId = options.QrContentId;
                }

                // Attach embedded signature logo image
                if (options.CreateSigLogo && options.SigLogoImageBytes != null && !string.IsNullOrEmpty(options.SigLogoContentId))
                {
                    // The MIME type is split at the slash: "image/jpeg" gives type image, subtype
                    // jpeg and file name logo.jpeg. A value without a slash, such as "png", gives
                    // type png and subtype png, and null falls back to image/png.
                    var contentType = options.SigLogoContentType ?? "image/png";
                    var parts = contentType.Split('/');
                    var mediaType = parts.Length > 0 ? parts[0] : "image";
                    var mediaSubtype = parts.Length > 1 ? parts[1] : "png";

                    var logoImage = bodyBuilder.LinkedResources.Add(
                        "logo." + mediaSubtype,
                        options.SigLogoImageBytes,
                        new ContentType(mediaType, mediaSubtype));
                    logoImage.ContentId = options.SigLogoContentId;
                }

                // Attach ICS file
                if (options.IcsAttachmentBytes != null && !string.IsNullOrEmpty(options.IcsAttachmentFileName))
                {
                    // A regular attachment rather than a linked resource, sent as text/calendar
                    // under the given file name.
                    bodyBuilder.Attachments.Add(options.IcsAttachmentFileName, options.IcsAttachmentBytes, new ContentType("text", "calendar"));
                }

                bodyBuilder.HtmlBody = options.BodyText;
                // ToMessageBody combines the HTML text, linked resources and attachments into one
                // MIME body, so it must run after all parts are added.
                email.Body = bodyBuilder.ToMessageBody();

                // With encryption switched off the connection stays plain; with it on, port 465
                // uses SSL on connect and any other port requires STARTTLS.
                SecureSocketOptions secureSocketOptions = SecureSocketOptions.None;
                if (_config.UseSslTlsEncryption)
                {
                    secureSocketOptions = _config.SmtpServerPort == 465 ? SecureSocketOptions.SslOnConnect : SecureSocketOptions.StartTls;
                }
                                
                using (var smtp = new SmtpClient())
                {
                    try
                    {
                        // Set before ConnectAsync because it governs the certificate validation
                        // done during the TLS handshake.
                        smtp.CheckCertificateRevocation = _config.CheckCertificateRevocation;
                        await smtp.ConnectAsync(_config.SmtpServerAddress, _config.SmtpServerPort, secureSocketOptions);
                    }
                    catch (SocketException sockex)
                    {
                        _logger.Warning(sockex, "Unable to connect to SMTP server {SmtpServer}.\nMessage: {Message}", $"({_config.SmtpServerAddress}:{_config.SmtpServerPort})", sockex.Message);
                        // Socket and timeout failures are logged and rethrown with a readable
                        // message; the outer catch turns that message into ErrorMessage.
                        throw new Exception("Unable to connect to SMTP server.\nThe server may not support the selected port.", sockex.InnerException);
                    }
                    catch (TimeoutException timeoutEx)
                    {
                        _logger.Warning(timeoutEx, "The requsted resource does not answer {SmtpServer}.\nMessage: {Message}", $"({_config.SmtpServerAddress}:{_config.SmtpServerPort})", timeoutEx.Message);
                        throw new Exception("The requsted resource does not answer.\nPlease try again in a view seconds", timeoutEx.InnerException);
                    }

                    try
                    {
                        // Without UseAuthentication no login is sent; the catch around SendAsync
                        // maps a protocol failure to a hint to enable it.
                        if (_config.UseAuthentication)
                        {
                            await smtp.AuthenticateAsync(_config.SenderMail, _config.SenderPassword);
                        }

                    }
                    catch (AuthenticationException authEx)
                    {
                        // The server's reply text picks the message. One 5.7.139 wording is
                        // reported as wrong credentials and another as a possible two-factor
                        // block; anything else is reported as an address problem.
                        if (authEx.Message.Contains("5.7.139 Authentication unsuccessful, the user credentials were incorrect"))
                        {
                            _logger.Warning(authEx, "Authentication unsuccessful. Wrong or missing password.\nMessage: {Message}", authEx.Message);
                            throw new Exception("Authentication unsuccessful. Please check your password.", authEx.InnerException);
                        }
                        else if (authEx.Message.Contains("5.7.139 Authentication unsuccessful, the request did not meet the criteria to be authenticated successfully. Contact your administrator."))
                        {
                            _logger.Warning(authEx, "Authentication unsuccessful. 2-Factor-Authentication active.\nMessage: {Message}", authEx.Message);
                            throw new Exception("Authentication unsuccessful.\nThe email address you have selected for sending may use two-factor authentication.", authEx.InnerException);
                        }
                        else
                        {
                            _logger.Warning(authEx, "Authentication unsuccessful. Incomplete email address.\nMessage: {Message}", authEx.Message);
                            throw new Exception("Authentication unsuccessful.\nPlease check your email address.", authEx.InnerException);
                        }
                    }
                    catch (NotSupportedException notSupportedEx)
                    {
                        _logger.Warning(notSupportedEx, "Connection unsuccessful.\nMessage: {Message}", notSupportedEx.Message);
                        // NotSupportedException here leads to a hint to turn encryption on, with
                        // no inner exception attached.
                        throw new Exception("No connection to the server could be established. Consider to use encryption.\nNote: an error may occur if the email address you have selected uses two-factor authentication.");
                    }


                    try
                    {
                        var result = await smtp.SendAsync(email);
                        _logger.Debug("Email to {Target} sent. Response: {Response}", options.TargetMail, result);
                    }
                    catch (MailKit.Net.Smtp.SmtpProtocolException protocolException)
                    {
                        _logger.Warning(protocolException, "Unchecked Authentication.\nMessage: {Message}", protocolException.Message);
                        throw new Exception("Your email provider uses authentication.\nPlease tick the checkbox and enter your full login details to connect to the server.", protocolException.InnerException);
                    }

                    // Disconnect with quit set to true ends the SMTP session; the using block
                    // disposes the client even when an earlier step throws.
                    await smtp.DisconnectAsync(true);
                }

                return new SendEmailResult
                {
                    Success = true,
                    ErrorMessage = "",
                };
            }
            catch (Exception ex)
            {
                // options is non-null here because the null case already returned at the top.
                _logger.Error(ex, "Send Email to {Target} with subject {Subject}.\n{Message}", options.TargetMail, options.Subject, ex.Message);
                return new SendEmailResult
                {
                    Success = false,
                    ErrorMessage = ex.Message,
                };
            }
        }
    }
}
