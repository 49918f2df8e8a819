/*
 * Holds one message tied to an optional caller: its text, media details, reply data, and read,
 * favourite and noted flags.
 */
using System;

namespace BravoTo.Module.HybridDatabaseAccess.Models
{
    public class ThMessage
    {
        public int Id { get; set; }
        public int? CallerId { get; set; }
        public string BusinessNumber { get; set; }
        public string ClientNumber { get; set; }
        public string ClientName { get; set; }
        public string MessageId { get; set; }
        public string MessageType { get; set; }
        public string TextMessage { get; set; }
        public string MediaId { get; set; }
        public string MediaUrl { get; set; }
        public string MimeType { get; set; }
        public string FileName { get; set; }
        public string Caption { get; set; }
        /// <summary>
        /// DateCreated is not nullable, so a message never given a time holds default(DateTime)
        /// rather than null.
        /// </summary>
        public DateTime DateCreated { get; set; }
        public byte[] MediaData { get; set; }
        public bool? Replied { get; set; }
        public string ReplyText { get; set; }
        public string ReactionEmoji { get; set; }
        public string ReplyToMessageId { get; set; }
        /// <summary>
        /// These three flags are plain bools that default to false, unlike the nullable Replied
        /// above.
        /// </summary>
        public bool IsRead { get; set; }
        public bool IsFavourite { get; set; }
        public bool IsNoted { get; set; }

        public virtual ThCaller Caller { get; set; }
    }
}
