/*
 * Sends one HTML email through the Microsoft Graph sendMail call on behalf of the configured
 * sender mailbox, using app credentials built once in the constructor. Send checks the options and
 * builds a Graph Message with the same optional parts as the SMTP sender (inline QR, inline logo,
 * calendar file). It then posts the message and keeps a copy in Sent Items. Authentication, Graph
 * and other failures are caught separately and returned as a SendEmailResult with a readable
 * message, so Send does not throw.
 */
using Azure.Identity;
using BravoTo.Module.Core.Models;
using Microsoft.Graph;
using Microsoft.Graph.Models;
using Microsoft.Graph.Users.Item.SendMail;
using Serilog;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace BravoTo.Module.Core.Services.Email
{
    public class GraphApiEmailSender : IEmailSender
    {
        private readonly ILogger _logger;
        private readonly EmailSenderConfig _config;
        private readonly GraphServiceClient _graphClient;

        public GraphApiEmailSender(EmailSenderConfig config, ILogger logger)
        {
            _logger = logger;
            _config = config ?? throw new ArgumentNullException(nameof(config));

            // All three Graph credentials must be non-empty or construction fails with
            // ArgumentException; a null config fails just before this check.
            if (string.IsNullOrEmpty(_config.GraphApiClientId) || string.IsNullOrEmpty(_config.GraphApiTenantId) || string.IsNullOrEmpty(_config.GraphApiAppSecret))
            {
                throw new ArgumentException("Graph API credentials are required.");
            }

            // Initialize Graph Client

            var scopes = new[] { "https://graph.microsoft.com/.default" };

            // With a client secret credential, the .default scope requests the application
            // permissions already granted to the app, and tokens come from the public Azure cloud
            // authority.
            var options = new ClientSecretCredentialOptions
            {
                AuthorityHost = AzureAuthorityHosts.AzurePublicCloud,
            };

            var clientSecretCredential = new ClientSecretCredential(_config.GraphApiTenantId, _config.GraphApiClientId, _config.GraphApiAppSecret, options);

           // Tokens are acquired when requests are made, so wrong credentials surface in Send as
           // AuthenticationFailedException rather than here.
           _graphClient = new GraphServiceClient(clientSecretCredential, scopes);
        }

        public async Task<SendEmailResult> Send(SendEmailOptions options)
        {
            if (options == null || string.IsNullOrEmpty(options.TargetMail) || string.IsNullOrEmpty(options.Subject))
            {
                return new SendEmailResult { Success = false, ErrorMessage = "Empty config" };
            }

            try
            {
                var message = new Message
                {
                    Subject = options.Subject,
                    Body = new ItemBody
                    {
                        ContentType = BodyType.Html,
                        Content = options.BodyText,
                    },
                    ToRecipients = new List<Recipient>
                    {
                        new Recipient
                        {
                            EmailAddress = new EmailAddress
                            {
                                Address = options.TargetMail,
                                Name = options.TargetDisplayName
                            }
                        }
                    }
                };

                var attachments = new List<Attachment>();

                // Attach embedded QR image
                if (options.CreateQr && options.QrImageBytes != null && !string.IsNullOrEmpty(options.QrContentId))
                {
                    // IsInline together with ContentId lets the HTML body show the image by that
                    // id instead of as a separate attachment.
                    attachments.Add(new FileAttachment
                    {
                        Name = "qr.bmp",
                        ContentType = "image/bmp",
                        ContentBytes = options.QrImageBytes,
                        ContentId = options.QrContentId,
                        IsInline = true
                    });
                }

                // Attach embedded logo image
                if (options.CreateSigLogo && options.SigLogoImageBytes != null && !string.IsNullOrEmpty(options.SigLogoContentId))
                {
                    // The full content type is passed through and only its subtype names the file,
                    // so "image/gif" gives logo.gif and a value without a slash gives logo.png.
                    var contentType = options.SigLogoContentType ?? "image/png";
                    var parts = contentType.Split('/');
                    var mediaSubtype = parts.Length > 1 ? parts[1] : "png";

                    attachments.Add(new FileAttachment
                    {
                        Name = "logo." + mediaSubtype,
                        ContentType = contentType,
                        ContentBytes = options.SigLogoImageBytes,
                        ContentId = options.SigLogoContentId,
                        IsInline = true
                    });
                }

                // Attach ICS file
                if (options.IcsAttachmentBytes != null && !string.IsNullOrEmpty(options.IcsAttachmentFileName))
                {
                    attachments.Add(new FileAttachment
                    {
                        Name = options.IcsAttachmentFileName,
                        ContentType = "text/calendar",
                        ContentBytes = options.IcsAttachmentBytes
                    });
                }

                // Attachments stay unset when there are none, so no empty collection is sent.
                if (attachments.Count > 0)
                {
                    message.Attachments = attachments;
                }

                var requestBody = new SendMailPostRequestBody()
                {
                    Message = message,
                    SaveToSentItems = true
                };

                // Send as the configured sender mail
                await _graphClient.Users[_config.SenderMail].SendMail.PostAsync(requestBody);

                // The logger may be null; each log call here uses the null-conditional operator.
                _logger?.Debug("Email sent to {Target}. Subject: {Subject}", options.TargetMail, options.Subject);

                return new SendEmailResult { Success = true, ErrorMessage = string.Empty };
            }
            catch (AuthenticationFailedException authEx)
            {
                // The full exception text is searched, not only Message, so error codes carried in
                // inner exceptions are matched too.
                var authMessage = authEx.ToString();
                _logger?.Error(authEx, "Graph authentication failed sending to {Target}", options.TargetMail);

                string friendly;
                // Each known code picks a readable message. The caller only gets this wording,
                // while the raw error goes to the log.
                if (authMessage.Contains("AADSTS700016"))
                {
                    friendly = "The Azure application could not be found. It may have been deleted or the Client ID is wrong. Please reconfigure the email sender.";
                }
                else if (authMessage.Contains("AADSTS90002"))
                {
                    friendly = "The Azure tenant could not be found. Please reconfigure the email sender.";
                }
                else if (authMessage.Contains("AADSTS7000215") || authMessage.Contains("AADSTS7000222"))
                {
                    friendly = "The client secret is invalid or has expired. Please update it in the email sender settings.";
                }
                else
                {
                    friendly = "Could not authenticate with Microsoft. Please verify the email sender configuration.";
                }

                return new SendEmailResult { Success = false, ErrorMessage = friendly };
            }
            catch (Microsoft.Graph.Models.ODataErrors.ODataError odataEx)
            {
                // Graph service errors keep the service's own message with a prefix, or a generic
                // text when none is given.
                var errorMessage = odataEx.Error?.Message ?? "Error occurred";
                _logger?.Error("Error sending email to {Target}. Error: {Error}", options.TargetMail, errorMessage);
                return new SendEmailResult { Success = false, ErrorMessage = "Graph API Error: " + errorMessage };
            }
            catch (Exception ex)
            {
                // Any other exception returns its raw message.
                _logger?.Error(ex, "Error sending email via Graph API to {Target}", options.TargetMail);
                return new SendEmailResult { Success = false, ErrorMessage = ex.Message };
            }
        }
    }
}
