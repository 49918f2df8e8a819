/*
 * Mail sender settings for two routes: SMTP host, port, sender, password, TLS and authentication
 * switches, or Graph API client, tenant and secret. It also has an integer send method and an
 * optional expiration date. Revocation checking defaults to on.
 */
namespace BravoTo.Module.Core.Models
{
	public class EmailSenderConfig
	{
		public string? SmtpServerAddress { get; set; }
		public int SmtpServerPort { get; set; }
		public string? SenderDisplayName { get; set; }
		public string? SenderMail { get; set; }
		public string? SenderPassword { get; set; }
		public bool CheckCertificateRevocation { get; set; } = true;
		public bool UseSslTlsEncryption { get; set; }
		public bool UseAuthentication { get; set; }
		public string? GraphApiClientId { get; set; }
		public string? GraphApiTenantId { get; set; }
        public string? GraphApiAppSecret { get; set; }
		public int SendMethod { get; set; }
        public DateTime? ExpirationDate { get; set; }
    }
}
