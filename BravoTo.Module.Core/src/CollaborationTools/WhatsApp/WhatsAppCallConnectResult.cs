/*
 * Holds the outcome of a WhatsApp call-connect request; its strings start empty rather than null,
 * while ImmediateSdpAnswer stays null unless set.
 */
namespace BravoTo.Module.Core.CollaborationTools.WhatsApp
{
    /// <summary>
    /// Result of WhatsApp call/connect API request
    /// </summary>
    public class WhatsAppCallConnectResult
    {
        public bool Success { get; set; }
        public string CallId { get; set; } = "";
        public string StatusCode { get; set; } = "";
        public string ResponseContent { get; set; } = "";
        public string? ImmediateSdpAnswer { get; set; }
    }
}
