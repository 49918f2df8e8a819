/*
 * Root configuration object that gathers the general, PBX and security sections, the Teams and
 * WebRTC groups, WhatsApp, monitoring and connection quality settings, and arrays of per-device or
 * per-studio records. No member is initialized here, so any section may be null until it is set.
 */
using BravoTo.Module.Domain.Enums;

namespace BravoTo.Module.Configuration.Models
{
    public class Config
    {       
        public CS_GeneralSettings General { get; set; }
        public CS_Pbx Pbx { get; set; }
        public CS_Security Security { get; set; }
        public CS_HybridDeviceSettings[] HybridDevices { get; set; }
        public TeamsConfig Teams { get; set; }
        public WebRtcConfig WebRtc { get; set; }
        public CS_HybridDatabaseConnection[] HybridDatabaseConnections { get; set; }
        /// <summary>
        /// Has the same array type that HybridZoneConfigurationMerge.Merge takes and returns, and
        /// Merge treats a null array as empty.
        /// </summary>
        public CS_HybridZoneConfiguration[] HybridZoneConfigurations { get; set; }
        public CS_EmailSenderConfig[] EmailSenderConfigs { get; set; }
        public CS_NdiSettings[] NdiSettings { get; set; }
        public CS_WhatsAppSettings[] WhatsAppSettings { get; set; }
        public CS_WhatsAppConnectionSettings WhatsAppConnection { get; set; }
        public CS_MonitoringSettings Monitoring { get; set; }
        public CS_ConnectionQualitySettings ConnectionQuality { get; set; }
    }
    public class TeamsConfig
    {
        public CS_TeamsConnection Connection { get; set; }
        public CS_TeamsBot[] Bots { get; set; }
    }


    /// <summary>
    /// Groups the server-wide WebRTC settings with the per-studio client settings and e-mail
    /// templates.
    /// </summary>
    public class WebRtcConfig
    {
        public CS_WebRtcSettings Settings { get; set; }
        public CS_WebRtcClientSettings[] ClientSettings { get; set; }
        public CS_WebRtcEmailTemplate[] EmailTemplates { get; set; }
    }
}
