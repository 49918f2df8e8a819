/*
 * Builds and sends WebRTC invitation emails as HTML, either from a template with placeholders or
 * from an already prepared subject and body. SendInvitation fills the template through
 * EncodeSubjectTemplate and EncodeBodyTemplate, attaching a QR image of the link when the body
 * asks for one. SendPreparedInvitation takes finished HTML and adds QR, signature-logo and
 * calendar attachments as its arguments request. Both choose the transport through CreateSender,
 * based on the config's SendMethod.
 */
using BravoTo.Module.Core.Models;
using BravoTo.Module.Core.Services.Email;
using Serilog;
using System;
using System.Net;
using System.Threading.Tasks;

namespace BravoTo.Module.Core.CollaborationTools.WebRtc
{
    public class WebRtcInvitationSender
    {
        private readonly ILogger _logger;

        public WebRtcInvitationSender(ILogger logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// Line breaks are removed so the subject stays on one line, and the signature and link
        /// placeholders become empty.
        /// </summary>
        private string EncodeSubjectTemplate(string template, WebRtcInvitationInfo invitationInfo)
        {
            // The subject is plain text, so neither the template nor the inserted names and label
            // are encoded.
            return template
                .Replace("\n", "")
                .Replace("\r", "")
                .Replace(WebRtcInvitationTemplate.FirstNameReplaceString, invitationInfo.FirstName)
                .Replace(WebRtcInvitationTemplate.LastNameReplaceString, invitationInfo.LastName)
                .Replace(WebRtcInvitationTemplate.LabelReplaceString, invitationInfo.Label)
                .Replace(WebRtcInvitationTemplate.SignatureReplaceString, "")
                .Replace(WebRtcInvitationTemplate.LinkReplaceString, "");
        }

        /// <summary>
        /// The template is HTML-encoded before the placeholders are replaced, so a placeholder is
        /// found only if encoding leaves its text unchanged, and the HTML inserted afterwards is
        /// not encoded again. Newlines become &lt;br/&gt; and carriage returns are dropped, so CRLF
        /// gives a single break. The QR placeholder becomes a linked inline image only when
        /// QrContentId is set, and otherwise disappears.
        /// </summary>
        private string EncodeBodyTemplate(string template, WebRtcInvitationInfo invitationInfo)
        {
            // Encoded once and reused in both the link anchor and the QR anchor.
            var encodedLink = WebUtility.HtmlEncode(invitationInfo.Link);
            return WebUtility.HtmlEncode(template)
                .Replace("\n", "<br/>")
                .Replace("\r", "")
                .Replace(WebRtcInvitationTemplate.FirstNameReplaceString, WebUtility.HtmlEncode(invitationInfo.FirstName))
                .Replace(WebRtcInvitationTemplate.LastNameReplaceString, WebUtility.HtmlEncode(invitationInfo.LastName))
                .Replace(WebRtcInvitationTemplate.LabelReplaceString, WebUtility.HtmlEncode(invitationInfo.Label))
                .Replace(WebRtcInvitationTemplate.SignatureReplaceString, "")
                .Replace(WebRtcInvitationTemplate.LinkReplaceString,
                    "<br/><a href=\"" + encodedLink + "\">Open Link</a><br/><br/>")
                .Replace(WebRtcInvitationTemplate.QrReplaceString,
                    invitationInfo.QrContentId != null
                        ? "<br/><a href=\"" + encodedLink + "\"><img src='cid:" + WebUtility.HtmlEncode(invitationInfo.QrContentId) + "' width='150' height='150'/></a>"
                        : "");
        }

        public async Task<SendEmailResult> SendInvitation(
            EmailSenderConfig emailSenderConfig,
            WebRtcInvitationTemplate template,
            WebRtcInvitationInfo invitationInfo)
        {
            // Only the config and the invitation are checked; a failure result is returned instead
            // of an exception.
            if (emailSenderConfig == null || invitationInfo == null)
            {
                return new SendEmailResult {Success = false, ErrorMessage = "Empty config."};
            }

            byte[] imageBytes = null;
            // check if qr image code has to be send
            var addQrCode = template.BodyTemplate.Contains(WebRtcInvitationTemplate.QrReplaceString);
            // The QR image and its content id are made only when the body uses the QR placeholder.
            // The id is written onto invitationInfo, which EncodeBodyTemplate reads, so it must be
            // set before the body is built.
            if (addQrCode)
            {
                imageBytes = QRHelper.GenerateQr(invitationInfo.Link);
                // A random GUID in N format plus a fixed suffix; the same id names the inline
                // image and the cid: reference in the body.
                invitationInfo.QrContentId = Guid.NewGuid().ToString("N") + "@webrtc-invite";
            }

            var subjectContent = EncodeSubjectTemplate(template.SubjectTemplate, invitationInfo);
            var bodyContent = EncodeBodyTemplate(template.BodyTemplate, invitationInfo);
            // The display name joins first and last name with a space and isn't trimmed here.
            var emailSendOptions = new SendEmailOptions
            {
                TargetDisplayName = invitationInfo.FirstName + " " + invitationInfo.LastName,
                TargetMail = invitationInfo.TargetMail,
                Subject = subjectContent,
                BodyFormat = MimeKit.Text.TextFormat.Html,
                BodyText = bodyContent,
                QrImageBytes = imageBytes,
                QrContentId = invitationInfo.QrContentId,
                CreateQr = addQrCode
            };

            var emailSender = CreateSender(emailSenderConfig);
            return await emailSender.Send(emailSendOptions);
        }

        public async Task<SendEmailResult> SendPreparedInvitation(
            EmailSenderConfig emailSenderConfig,
            string subject,
            string bodyHtml,
            string qrContentId,
            WebRtcInvitationInfo invitationInfo,
            byte[] sigLogoBytes = null,
            string sigLogoContentId = null,
            string sigLogoContentType = null,
            byte[] icsBytes = null)
        {
            if (emailSenderConfig == null || invitationInfo == null)
            {
                return new SendEmailResult { Success = false, ErrorMessage = "Empty config." };
            }

            // A QR image is generated only when the body actually references it: for example,
            // qrContentId abc needs cid:abc in the body, and otherwise no id is passed on.
            var addQrCode = !string.IsNullOrEmpty(qrContentId) && (bodyHtml ?? "").Contains("cid:" + qrContentId);
            // The display name is trimmed so a missing first or last name leaves no stray space.
            // The logo is embedded only when both its bytes and its content id are given, with
            // image/png as the default type. Calendar bytes are attached as invitation.ics.
            var emailSendOptions = new SendEmailOptions
            {
                TargetDisplayName = (invitationInfo.FirstName + " " + invitationInfo.LastName).Trim(),
                TargetMail = invitationInfo.TargetMail,
                Subject = subject,
                BodyFormat = MimeKit.Text.TextFormat.Html,
                BodyText = bodyHtml,
                QrImageBytes = addQrCode ? QRHelper.GenerateQr(invitationInfo.Link) : null,
                QrContentId = addQrCode ? qrContentId : null,
                CreateQr = addQrCode,
                CreateSigLogo = sigLogoBytes != null && !string.IsNullOrEmpty(sigLogoContentId),
                SigLogoImageBytes = sigLogoBytes,
                SigLogoContentId = sigLogoContentId,
                SigLogoContentType = sigLogoContentType ?? "image/png",
                IcsAttachmentBytes = icsBytes,
                IcsAttachmentFileName = icsBytes != null ? "invitation.ics" : null
            };

            var emailSender = CreateSender(emailSenderConfig);
            return await emailSender.Send(emailSendOptions);
        }

        private IEmailSender CreateSender(EmailSenderConfig emailSenderConfig)
        {
            // SendMethod 1 selects the Graph API sender, and any other value falls back to
            // EmailSender; each send creates a new sender.
            if (emailSenderConfig.SendMethod == 1)
            {
                return new GraphApiEmailSender(emailSenderConfig, _logger);
            }

            return new EmailSender(emailSenderConfig, _logger);
        }
    }
}
