/*
 * Invitation subject and body templates with three-letter brace placeholders, plus a built-in
 * default template.
 */
namespace BravoTo.Module.Core.Models
{
	public class WebRtcInvitationTemplate
	{
		public string? SubjectTemplate { get; set; }
		public string? BodyTemplate { get; set; }

		public static string LinkReplaceString = "{LNK}";
		public static string SignatureReplaceString = "{SIG}";
		public static string FirstNameReplaceString = "{FNA}";
		public static string LastNameReplaceString = "{LNA}";
		public static string LabelReplaceString = "{LBL}";
		public static string QrReplaceString = "{QRC}";

		/// <summary>
		/// This is built from the placeholder fields during type initialization. Static
		/// initializers run in declaration order, so those fields must stay declared above this
		/// one. If they were moved below it, the default would be built without the placeholders,
		/// because concatenating null yields empty text.
		/// </summary>
		public static WebRtcInvitationTemplate DefaultTemplate = new WebRtcInvitationTemplate
		{
			SubjectTemplate = "WebRTC Email Invitation - " + LabelReplaceString,
			BodyTemplate = "Dear " + FirstNameReplaceString + " " + LastNameReplaceString + "\n\n" +
						   "Under the following link you can connect to our studio system via audio and video with any modern web browser.\n" +
						   $"{LinkReplaceString}" +
						   "Just contact us if you have any questions.\n" +
						   "Best regards\n" +
						   SignatureReplaceString + QrReplaceString + "\n"
		};
	}
}
