/*
 * Holds one social media message. It links to an account through the nullable ApplicationId and to
 * its author through the string UserId.
 */
using System;

namespace BravoTo.Module.HybridDatabaseAccess.Models
{
    public class ThSocialMedia
    {
        public int Id { get; set; }
        public int? ApplicationType { get; set; }
        public int? ApplicationId { get; set; }
        public string MessageId { get; set; }
        public DateTime? MessageCreatedAt { get; set; }
        public string MessageText { get; set; }
        public string MessageSource { get; set; }
        public string UserId { get; set; }
        /// <summary>
        /// This is a byte, so the status holds 0 to 255 when set.
        /// </summary>
        public byte? Status { get; set; }
        public DateTime? OriginalMessageCreatedAt { get; set; }
        public string RetweetUserId { get; set; }
    }
}
