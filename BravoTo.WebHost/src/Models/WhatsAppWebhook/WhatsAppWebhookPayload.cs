/*
 * Mirrors the JSON tree of a WhatsApp webhook. The payload holds entries, each entry holds
 * changes, and each change holds a value with metadata, contacts, messages, calls and statuses.
 * Reading starts at Entry and walks down to the lists needed. Any list or object missing from the
 * JSON stays null after deserialization, so readers must check each level.
 */
using System.Text.Json.Serialization;

namespace BravoTo.WebHost.Models
{
    /// <summary>
    /// Body of the WhatsApp webhook (360dialog / WhatsApp Business Cloud API), read case-insensitively
    /// with System.Text.Json; the snake_case keys are named explicitly.
    /// </summary>
    public class WhatsAppWebhookPayload
    {
        public string Object { get; set; }
        /// <summary>
        /// This stays null when the key is absent.
        /// </summary>
        public List<WhatsAppEntry> Entry { get; set; }
    }

    public class WhatsAppEntry
    {
        public string Id { get; set; }
        public List<WhatsAppChange> Changes { get; set; }
    }

    public class WhatsAppChange
    {
        public string Field { get; set; }
        public WhatsAppChangeValue Value { get; set; }
    }

    public class WhatsAppChangeValue
    {
        /// <summary>
        /// Case-insensitive matching does not bridge underscores, so every snake_case key needs an
        /// explicit name.
        /// </summary>
        [JsonPropertyName("messaging_product")]
        public string MessagingProduct { get; set; }
        public WhatsAppMetadata Metadata { get; set; }
        public List<WhatsAppContact> Contacts { get; set; }
        /// <summary>
        /// A change usually fills only some of these lists; the rest stay null.
        /// </summary>
        public List<WebhookMessage> Messages { get; set; }
        public List<WebhookCall> Calls { get; set; }
        public List<WebhookCallStatus> Statuses { get; set; }
    }

    public class WhatsAppMetadata
    {
        [JsonPropertyName("display_phone_number")]
        public string DisplayPhoneNumber { get; set; }
        [JsonPropertyName("phone_number_id")]
        public string PhoneNumberId { get; set; }
    }

    public class WhatsAppContact
    {
        [JsonPropertyName("wa_id")]
        public string WaId { get; set; }
        /// <summary>
        /// Both wa_id and user_id are kept, because either one may identify the sender.
        /// </summary>
        [JsonPropertyName("user_id")]
        public string UserId { get; set; }
        public WhatsAppProfile Profile { get; set; }
    }

    public class WhatsAppProfile
    {
        public string Name { get; set; }
        public string Username { get; set; }
    }

    public class WebhookMessage
    {
        public string Id { get; set; }
        public string From { get; set; }
        [JsonPropertyName("from_user_id")]
        public string FromUserId { get; set; }
        /// <summary>
        /// The timestamp is kept as a string. With default System.Text.Json options, a JSON number
        /// in this field fails to bind.
        /// </summary>
        public string Timestamp { get; set; }
        /// <summary>
        /// In the Cloud API, Type names which of the fields below carries the content, and the
        /// others stay null.
        /// </summary>
        public string Type { get; set; }
        public WebhookText Text { get; set; }
        public WebhookMedia Audio { get; set; }
        public WebhookMedia Image { get; set; }
        public WebhookMedia Sticker { get; set; }
        public WebhookMedia Video { get; set; }
        public WebhookMedia Document { get; set; }
        public WebhookReaction Reaction { get; set; }
        public WebhookInteractive Interactive { get; set; }
    }

    public class WebhookText
    {
        public string Body { get; set; }
    }

    public class WebhookMedia
    {
        public string Id { get; set; }
        /// <summary>
        /// A media message carries an id and a MIME type here, not the media bytes.
        /// </summary>
        [JsonPropertyName("mime_type")]
        public string MimeType { get; set; }
        public string Caption { get; set; }
        public string Filename { get; set; }
    }

    public class WebhookReaction
    {
        [JsonPropertyName("message_id")]
        public string MessageId { get; set; }
        public string Emoji { get; set; }
    }

    public class WebhookInteractive
    {
        public string Type { get; set; }
        /// <summary>
        /// This is filled when the guest answers a call permission request.
        /// </summary>
        [JsonPropertyName("call_permission_reply")]
        public WebhookCallPermissionReply CallPermissionReply { get; set; }
    }

    public class WebhookCallPermissionReply
    {
        public string Response { get; set; }
        /// <summary>
        /// This is nullable, so a missing flag can be told apart from false.
        /// </summary>
        [JsonPropertyName("is_permanent")]
        public bool? IsPermanent { get; set; }
        [JsonPropertyName("expiration_timestamp")]
        public long? ExpirationTimestamp { get; set; }
    }

    public class WebhookCall
    {
        public string Id { get; set; }
        public string From { get; set; }
        public string To { get; set; }
        public string Direction { get; set; }
        /// <summary>
        /// Event and Status are separate fields, so a call update may carry either one.
        /// </summary>
        public string Event { get; set; }
        public string Status { get; set; }
        /// <summary>
        /// This is nullable, so events without a duration leave it unset.
        /// </summary>
        public int? Duration { get; set; }
        public WebhookCallSession Session { get; set; }
    }

    public class WebhookCallSession
    {
        public string Sdp { get; set; }
        [JsonPropertyName("sdp_type")]
        public string SdpType { get; set; }
    }

    public class WebhookCallStatus
    {
        public string Id { get; set; }
        public string Status { get; set; }
        [JsonPropertyName("recipient_id")]
        public string RecipientId { get; set; }
        [JsonPropertyName("recipient_user_id")]
        public string RecipientUserId { get; set; }
    }
}
