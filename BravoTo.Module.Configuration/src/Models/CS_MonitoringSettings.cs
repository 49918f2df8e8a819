/*
 * Monitoring settings: on and mute flags, a sender block shaped like CS_EmailSenderConfig but with
 * no device or studio, administrator addresses, and per-check notification records.
 */
using System;
using System.Collections.Generic;

namespace BravoTo.Module.Configuration.Models
{
    public class CS_MonitoringSettings
    {
        public bool Enabled { get; set; }
        public bool Muted { get; set; }
        public CS_MonitoringEmailSenderConfig EmailSender { get; set; }
        /// <summary>
        /// On a new instance AdministratorEmails and NotificationStates start as empty collections
        /// rather than null, while EmailSender starts as null.
        /// </summary>
        public string[] AdministratorEmails { get; set; } = new string[0];
        public List<CS_MonitorNotificationState> NotificationStates { get; set; } = new List<CS_MonitorNotificationState>();
    }

    public class CS_MonitoringEmailSenderConfig
    {
        public string EmailDisplayName { get; set; }
        public string EmailAddress { get; set; }
        public string EmailPasswordEnc { get; set; }
        public string SmtpServer { get; set; }
        public int SmtpServerPort { get; set; }
        public bool UseSslTlsEncryption { get; set; }
        public bool UseAuthentication { get; set; } = true;
        public bool CheckCertificateRevocation { get; set; } = true;
        public string GraphApiClientId { get; set; }
        public string GraphApiTenantId { get; set; }
        public string GraphApiAppSecret { get; set; }
        public int SendMethod { get; set; }
        public DateTime? ExpirationDate { get; set; }
    }

    /// <summary>
    /// Records the UTC time and level of the last notification for one CheckKey; LastSentUtc is not
    /// nullable, so an unset record holds DateTime.MinValue.
    /// </summary>
    public class CS_MonitorNotificationState
    {
        public string CheckKey { get; set; }
        public DateTime LastSentUtc { get; set; }
        public string LastLevel { get; set; }
    }
}
