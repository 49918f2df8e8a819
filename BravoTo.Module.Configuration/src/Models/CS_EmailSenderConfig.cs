/*
 * Mail sending settings for one studio of one hybrid device, holding SMTP server fields, Graph API
 * client fields, an integer SendMethod and an optional expiration date.
 */
using System;

namespace BravoTo.Module.Configuration.Models
{
    public class CS_EmailSenderConfig
    {
        public string HybridDeviceId { get; set; }
        public int Studio { get; set; }
        public string EmailDisplayName { get; set; }
        public string EmailAddress { get; set; }
        public string EmailPasswordEnc { get; set; }
        public string SmtpServer { get; set; }
        public int SmtpServerPort { get; set; }
        public bool UseSslTlsEncryption { get; set; }
        /// <summary>
        /// UseAuthentication and CheckCertificateRevocation start as true on a new instance, while
        /// all other members start at null, 0 or false.
        /// </summary>
        public bool UseAuthentication { get; set; } = true;
        public bool CheckCertificateRevocation { get; set; } = true;
        public string GraphApiClientId { get; set; }
        public string GraphApiTenantId { get; set; }
        public string GraphApiAppSecret { get; set; }
        public int SendMethod { get; set; }
        public DateTime? ExpirationDate { get; set; }
    }
}
