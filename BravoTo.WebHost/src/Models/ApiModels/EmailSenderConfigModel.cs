/*
 * Carries the sender settings for outgoing email in two groups: SMTP server fields with
 * credentials and transport flags, and Microsoft Graph API app credentials. It also holds an
 * integer send method and an optional expiration date. The class has no logic and checks nothing.
 */
using System;
using BravoTo.Module.Core;

namespace BravoTo.WebHost.Models.ApiModels
{
    public class EmailSenderConfigModel
    {
        public string EmailDisplayName { get; set; }
        public string EmailAddress { get; set; }
        public string EmailPassword { get; set; }
        public string SmtpServerAddress { get; set; }
        public int SmtpServerPort { get; set; }
        public bool UseSslTlsEncryption { get; set; }
        public bool UseAuthentication { get; set; }
        public bool CheckCertificateRevocation { get; set; }

        // Microsoft Graph API email
        public string GraphApiClientId { get; set; }
        public string GraphApiTenantId { get; set; }
        public string GraphApiAppSecret { get; set; }

        public int SendMethod { get; set; }

        public DateTime? ExpirationDate { get; set; }
    }
}
