/*
 * Holds one WhatsApp message record: client details, text or media fields, a status, two flags
 * and, optionally, the raw media bytes.
 */
using System;

namespace BravoTo.WebHost.Models.ApiModels
{
    public class RadioWhatsAppMessage
    {
        public int Id { get; set; }
        /// <summary>
        /// Starts as an empty string rather than null.
        /// </summary>
        public string DeviceId { get; set; } = string.Empty;
        /// <summary>
        /// Nullable, so a message does not have to be tied to a caller.
        /// </summary>
        public int? CallerId { get; set; }
        public int StudioId { get; set; }
        public string ClientNumber { get; set; }
        public string ClientName { get; set; }
        public string MessageId { get; set; }
        /// <summary>
        /// Set to the current UTC time when the object is created, unless it is overwritten later.
        /// </summary>
        public DateTime DateCreated { get; set; } = DateTime.UtcNow;
        public string MessageType { get; set; }
        public string TextMessage { get; set; }
        public string MediaId { get; set; }
        public string MediaUrl { get; set; }
        public string MimeType { get; set; }
        public string FileName { get; set; }
        public string Caption { get; set; }
        public MessageStatus Status { get; set; }
        public string Reply { get; set; }
        public byte[] MediaData { get; set; }
        public bool IsFavourite { get; set; }
        public bool IsNoted { get; set; }

    }  
}
