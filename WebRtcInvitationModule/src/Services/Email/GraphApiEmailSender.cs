/*
 * Sends HTML mail through Microsoft Graph from a configured sender mailbox, signing in as an Azure
 * app with a client secret. The constructor checks the credentials and builds one
 * GraphServiceClient, which every Send call reuses. Send builds a Message from the options, adds
 * optional inline images and a calendar file, and posts it through the sender user's SendMail
 * endpoint. Errors caught while sending come back as a SendEmailResult with a readable message
 * rather than an exception.
 */
using Azure.Identity;
using Microsoft.Extensions.Logging;
using Microsoft.Graph;
using Microsoft.Graph.Models;
using Microsoft.Graph.Users.Item.SendMail;
using WebRtcInvitationModule.Models;

namespace WebRtcInvitationModule.Services.Email;

public class GraphApiEmailSender : IEmailSender
{
    private readonly ILogger<GraphApiEmailSender> _logger;
    private readonly EmailSenderConfig _config;
    private readonly GraphServiceClient _graphClient;

    /// <summary>
    /// A null config throws ArgumentNullException, and an empty client ID, tenant ID or secret
    /// throws ArgumentException. No token is fetched here, because the credential requests one when
    /// Graph is first called, so authentication errors show up inside Send.
    /// </summary>
    public GraphApiEmailSender(EmailSenderConfig config, ILogger<GraphApiEmailSender> logger)
    {
        _logger = logger;
        _config = config ?? throw new ArgumentNullException(nameof(config));

        if (string.IsNullOrEmpty(_config.GraphApiClientId) ||
            string.IsNullOrEmpty(_config.GraphApiTenantId) ||
            string.IsNullOrEmpty(_config.GraphApiAppSecret))
        {
            throw new ArgumentException("Graph API credentials are required.");
        }

        // The .default scope requests the application permissions granted to the app, which is the
        // form the client-credential flow expects.
        var scopes = new[] { "https://graph.microsoft.com/.default" };
        var options = new ClientSecretCredentialOptions
        {
            AuthorityHost = AzureAuthorityHosts.AzurePublicCloud,
        };

        var clientSecretCredential = new ClientSecretCredential(
            _config.GraphApiTenantId,
            _config.GraphApiClientId,
            _config.GraphApiAppSecret,
            options);

        _graphClient = new GraphServiceClient(clientSecretCredential, scopes);
    }

    /// <summary>
    /// Returns a failure without calling Graph when the options are null or lack a target address
    /// or subject.
    /// </summary>
    public async Task<SendEmailResult> Send(SendEmailOptions? options)
    {
        if (options == null || string.IsNullOrEmpty(options.TargetMail) || string.IsNullOrEmpty(options.Subject))
        {
            return new SendEmailResult { Success = false, ErrorMessage = "Empty config" };
        }

        try
        {
            // The body type is always HTML, so inline attachments can be referenced from BodyText
            // by their content IDs.
            var message = new Message
            {
                Subject = options.Subject,
                Body = new ItemBody
                {
                    ContentType = BodyType.Html,
                    Content = options.BodyText
                },
                ToRecipients = new List<Recipient>
                {
                    new()
                    {
                        EmailAddress = new EmailAddress
                        {
                            Address = options.TargetMail,
                            Name = options.TargetDisplayName
                        }
                    }
                }
            };

            // The QR image is attached only when it was requested, its bytes exist and it has a
            // content ID. The fixed name and image/bmp type assume the bytes are a BMP.
            if (options.CreateQr && options.QrImageBytes != null && !string.IsNullOrEmpty(options.QrContentId))
            {
                // The list is created on first use, so each attachment block repeats this for any
                // combination of attachments.
                message.Attachments ??= new List<Microsoft.Graph.Models.Attachment>();
                message.Attachments.Add(new FileAttachment
                {
                    Name = "qr.bmp",
                    ContentType = "image/bmp",
                    ContentBytes = options.QrImageBytes,
                    ContentId = options.QrContentId,
                    IsInline = true
                });
            }

            if (options.CreateSigLogo && options.SigLogoImageBytes != null && !string.IsNullOrEmpty(options.SigLogoContentId))
            {
                message.Attachments ??= new List<Microsoft.Graph.Models.Attachment>();
                // The file extension is the MIME subtype: image/jpeg gives logo.jpeg, and a type
                // without a slash gives logo.png.
                message.Attachments.Add(new FileAttachment
                {
                    Name = "logo." + (options.SigLogoContentType.Split('/').ElementAtOrDefault(1) ?? "png"),
                    ContentType = options.SigLogoContentType,
                    ContentBytes = options.SigLogoImageBytes,
                    ContentId = options.SigLogoContentId,
                    IsInline = true
                });
            }

            // A plain, non-inline attachment, so it needs only bytes and a file name.
            if (options.IcsAttachmentBytes != null && !string.IsNullOrEmpty(options.IcsAttachmentFileName))
            {
                message.Attachments ??= new List<Microsoft.Graph.Models.Attachment>();
                message.Attachments.Add(new FileAttachment
                {
                    Name = options.IcsAttachmentFileName,
                    ContentType = "text/calendar",
                    ContentBytes = options.IcsAttachmentBytes
                });
            }

            var sendMailPostRequestBody = new SendMailPostRequestBody
            {
                Message = message,
                SaveToSentItems = true
            };

            // Sends as the SenderMail user. The call returns nothing, so reaching the next line
            // means Graph accepted the mail.
            await _graphClient.Users[_config.SenderMail]
                .SendMail
                .PostAsync(sendMailPostRequestBody);

            _logger.LogDebug("Email sent to {Target}. Subject: {Subject}", options.TargetMail, options.Subject);
            return new SendEmailResult { Success = true, ErrorMessage = string.Empty };
        }
        catch (Azure.Identity.AuthenticationFailedException authEx)
        {
            // ToString includes inner exceptions, so an error code is found even when it is not in
            // the top-level message.
            var authExceptionMessage = authEx.ToString();
            _logger.LogError(authEx, "Graph authentication failed sending to {Target}", options.TargetMail);

            string userFriendlyMessage;
            // The first matching code picks the advice, and any other code gets the generic text.
            if (authExceptionMessage.Contains("AADSTS700016"))
            {
                userFriendlyMessage = "The Azure application could not be found. It may have been deleted or the Client ID is wrong. Please reconfigure the email sender.";
            }
            else if (authExceptionMessage.Contains("AADSTS90002"))
            {
                userFriendlyMessage = "The Azure tenant could not be found. Please reconfigure the email sender.";
            }
            else if (authExceptionMessage.Contains("AADSTS7000215") || authExceptionMessage.Contains("AADSTS7000222"))
            {
                userFriendlyMessage = "The client secret is invalid or has expired. Please update it in the email sender settings.";
            }
            else
            {
                userFriendlyMessage = "Could not authenticate with Microsoft. Please verify the email sender configuration.";
            }

            return new SendEmailResult
            {
                Success = false,
                ErrorMessage = userFriendlyMessage
            };
        }
        catch (Microsoft.Graph.Models.ODataErrors.ODataError odataError)
        {
            // Uses the message from Graph's error response, or a generic text when it has none.
            var errorMessage = odataError.Error?.Message ?? "Error occurred";
            _logger.LogError("Error sending email to {Target}. Error: {Error}", options.TargetMail, errorMessage);
            return new SendEmailResult
            {
                Success = false,
                ErrorMessage = $"Graph API Error: {errorMessage}"
            };
        }
        catch (Exception ex)
        {
            // Any other failure returns the raw exception message.
            _logger.LogError(ex, "Error sending email via Graph API to {Target}", options.TargetMail);
            return new SendEmailResult
            {
                Success = false,
                ErrorMessage = ex.Message
            };
        }
    }
}
