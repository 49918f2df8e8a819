namespace BravoTo.Module.HybridDatabaseAccess.Models
{
    /// <summary>
    /// Represents an email template.
    /// </summary>
    public class WebRtcEmailTemplate
    {
        /// <summary>
        /// The subject template for the email
        /// </summary>
        public string SubjectTemplate { get; set; }

        /// <summary>
        /// The body template for the email
        /// </summary>
        public string BodyTemplate { get; set; }

        /// <summary>
        /// Indicates if this is using defaults from the invitation manager
        /// </summary>
        public bool UseInvitationManagerDefault { get; set; }
    }
}
