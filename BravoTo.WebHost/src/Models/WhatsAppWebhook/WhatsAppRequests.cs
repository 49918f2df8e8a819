namespace BravoTo.WebHost.Models
{
    /// <summary>
    /// A call event pushed to a studio group of the StudioHub ("OnWhatsAppCall").
    /// </summary>
    public class WhatsAppCallDto
    {
        public string CallId { get; set; }
        public string FromNumber { get; set; }
        public string FromName { get; set; }
        public string Status { get; set; }
        public string Sdp { get; set; }
        public string SdpType { get; set; }
        public DateTime Timestamp { get; set; }
    }

    /// <summary>
    /// Body of POST whatsapp/send; Type is text (default), reply or call_permission_request.
    /// </summary>
    public class SendMessageRequest
    {
        public string To { get; set; }
        public string Type { get; set; }
        public string Message { get; set; }
        public string ReplyToMessageId { get; set; }
    }

    public class CallingSettingsRequest
    {
        public bool Enabled { get; set; }
    }

    /// <summary>
    /// Body of POST whatsapp/calling/action; Action is accept, reject or terminate.
    /// </summary>
    public class CallActionRequest
    {
        public string CallId { get; set; }
        public string Action { get; set; }
        public string Sdp { get; set; }
        public string SdpType { get; set; }
    }
}
