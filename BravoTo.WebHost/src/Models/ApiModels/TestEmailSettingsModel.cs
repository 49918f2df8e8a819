/*
 * Carries the same SMTP and Graph API sender fields as the other email models, plus TargetEmail as
 * the recipient of the test message.
 */
using System;

namespace BravoTo.WebHost.Models.ApiModels
{
    public class TestEmailSettingsModel
    {
        public string EmailDisplayName { get; set; }
        public string EmailAddress { get; set; }
        public string EmailPassword { get; set; }
        public string SmtpServerAddress { get; set; }
        public int SmtpServerPort { get; set; }
        public bool UseSslTlsEncryption { get; set; }
        public bool UseAuthentication { get; set; }
        public string TargetEmail { get; set; }
        public bool CheckCertificateRevocation { get; set; }

        // Microsoft Graph API email
        public string GraphApiClientId { get; set; }
        public string GraphApiTenantId { get; set; }
        public string GraphApiAppSecret { get; set; }

        public int SendMethod { get; set; }

        /// <summary>
        /// The setter is internal, so only code in the same assembly can assign the expiration
        /// date.
        /// </summary>
        public DateTime? ExpirationDate { get; internal set; }
    }
}
