/*
 * Holds the monitoring switches, the administrator email addresses and the sender settings for
 * monitoring email. The sender fields match those of the other email sender models in this
 * namespace.
 */
using System;
using System.Collections.Generic;
using BravoTo.Module.Core;

namespace BravoTo.WebHost.Models.ApiModels
{
    public class MonitoringSettingsModel
    {
        public bool Enabled { get; set; }
        public bool Muted { get; set; }
        /// <summary>
        /// Starts as an empty list, so addresses can be added without a null check. EmailSender has
        /// no initializer and stays null until it is assigned.
        /// </summary>
        public List<string> AdministratorEmails { get; set; } = new List<string>();
        public MonitoringEmailSenderModel EmailSender { get; set; }
    }

    public class MonitoringEmailSenderModel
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

        /// <summary>
        /// Nullable, so having no expiration date is kept separate from having a real date.
        /// </summary>
        public DateTime? ExpirationDate { get; set; }
    }
}
