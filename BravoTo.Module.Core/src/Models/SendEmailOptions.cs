/*
 * Everything for one outgoing message: recipient, subject, MimeKit body format and text, optional
 * inline QR and signature images, and an optional ICS attachment. Each image has a create flag,
 * bytes and a content ID, and the signature logo's content type defaults to image/png.
 */
using MimeKit.Text;

namespace BravoTo.Module.Core.Models
{
	public class SendEmailOptions
	{
		public string? TargetDisplayName { get; set; }
		public string? TargetMail { get; set; }
		public string? Subject { get; set; }
		public TextFormat BodyFormat { get; set; }
		public string? BodyText { get; set; }
		public bool CreateQr { get; set; }
		public byte[]? QrImageBytes { get; set; }
		public string? QrContentId { get; set; }
		public bool CreateSigLogo { get; set; }
		public byte[]? SigLogoImageBytes { get; set; }
		public string? SigLogoContentId { get; set; }
		public string? SigLogoContentType { get; set; } = "image/png";
		public byte[]? IcsAttachmentBytes { get; set; }
		public string? IcsAttachmentFileName { get; set; }
	}
}
