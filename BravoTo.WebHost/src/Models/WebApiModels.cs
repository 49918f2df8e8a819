/*
 * Response shapes of the Web API. WebApiInfo reports versions and which tools are enabled.
 * WebApiStudioInfo groups one studio's Teams, WhatsApp, email sender and NDI status.
 * WebApiCallAudioInfo describes the audio of a call. The file also has a type for an NDI source
 * and one for the Azure AD sign-in settings.
 */
namespace BravoTo.WebHost.Models
{
    public class WebApiInfo
    {
        public string Version { get; set; }
        public string PbxVersion { get; set; }
        public string VideoHubVersion { get; set; }
        public string WebApiVersion { get; set; }
        /// <summary>
        /// These three flags report whether each tool is enabled.
        /// </summary>
        public bool TeamsEnabled { get; set; }
        public bool WebRtcEnabled { get; set; }
        public bool WhatsAppEnabled { get; set; }
    }

    public class WebApiStudioInfo
    {
        public MsTeamsStudioInfo MsTeamsInfo { get; set; }
        public WhatsAppStudioInfo WhatsAppInfo { get; set; }
        public EmailSenderStudioInfo EmailSenderInfo { get; set; }
        public NdiStudioInfo NdiInfo { get; set; }
    }

    public class MsTeamsStudioInfo
    {
        /// <summary>
        /// Being configured and being available are reported separately, so a studio can be set up
        /// while its tool is still unreachable.
        /// </summary>
        public bool IsConfigured { get; set; }
        public bool IsAvailable { get; set; }
        public string BotName { get; set; }
        public string EmailAddress { get; set; }
    }

    public class WhatsAppStudioInfo
    {
        public bool IsConfigured { get; set; }
        public string WhatsAppNumber { get; set; }
        public bool IsCallingEnabled { get; set; }
        public bool IsAvailable { get; set; }
    }

    public class EmailSenderStudioInfo
    {
        public bool IsConfigured { get; set; }
        public string EmailAddress { get; set; }
    }

    public class NdiStudioInfo
    {
        public bool IsConfigured { get; set; }
        public string SenderName { get; set; }
    }

    public class WebApiCallAudioInfo
    {
        public bool IsCallActive { get; set; }
        /// <summary>
        /// Tool and AudioCodec are plain integers here, and AudioCodecName carries the codec as
        /// text.
        /// </summary>
        public int Tool { get; set; }
        public int AudioCodec { get; set; }
        public string AudioCodecName { get; set; }
    }

    public class NdiVideoSourceInfo
    {
        public string Name { get; set; }
        public string Url { get; set; }
    }

    /// <summary>
    /// Azure AD (Entra ID) sign-in settings of the AzureAd section.
    /// </summary>
    public class AzureAdAuthSettings
    {
        /// <summary>
        /// These properties are bound from the AzureAd configuration section.
        /// </summary>
        public string Instance { get; set; }
        public string TenantId { get; set; }
        public string ClientId { get; set; }
        public string CallbackPath { get; set; }
    }
}
