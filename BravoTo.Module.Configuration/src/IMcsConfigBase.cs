/*
 * Declares the asynchronous contract for reading, saving and removing configuration, grouped by
 * feature, with every member returning a Task. Global sections such as general, PBX, security,
 * monitoring and connection quality have a parameterless Get and a Save that takes the whole
 * model. Per-device sections are keyed by a hybrid device id string, often together with an int
 * studio. Their overloads list every entry, filter by device, or pick one device and studio.
 * Removal works at similar widths. A few save and remove members return Task<bool>, while most
 * return a plain Task.
 */
using BravoTo.Module.Configuration.Models;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace BravoTo.Module.Configuration
{
    public interface IMcsConfigBase
    {
        // General
        Task<CS_GeneralSettings> GetGeneralSettings();
        Task SaveGeneralSettings(CS_GeneralSettings settings);

        // PBX
        Task<CS_Pbx> GetPbxSettings();
        Task SavePbxSettings(CS_Pbx settings);

        // Security
        Task<CS_Security> GetSecuritySettings();
        Task SaveSecuritySettings(CS_Security settings);

        // Hybrid Devices
        Task<IEnumerable<CS_HybridDeviceSettings>> GetHybridDeviceSettings();
        /// <summary>
        /// This overload returns a single entry for the given id, not the whole collection.
        /// </summary>
        Task<CS_HybridDeviceSettings> GetHybridDeviceSettings(string id);
        Task SaveHybridDeviceSettings(CS_HybridDeviceSettings settings);
        /// <summary>
        /// Unlike the other members of this group, the device is identified by name rather than id,
        /// and the license is passed as a string.
        /// </summary>
        Task SaveHybridDeviceInvitationToolLicense(string deviceName, string invitationToolLicenseEnc);
        Task RemoveHybridDeviceSettings(string id);
        /// <summary>
        /// Takes no key, so it covers every entry rather than the one chosen by
        /// RemoveHybridDeviceSettings(string id).
        /// </summary>
        Task RemoveAllHybridDeviceSettings();

        // Teams
        Task RemoveTeams();
        Task<CS_TeamsConnection> GetTeamsConnectionSettings();
        Task SaveTeamsConnectionSettings(CS_TeamsConnection settings);
        /// <summary>
        /// Teams has one connection model but a collection of bot registrations, and the
        /// registrations are saved together as one enumerable.
        /// </summary>
        Task<IEnumerable<CS_TeamsBot>> GetTeamsBotRegistrations();
        Task SaveTeamsBotRegistrations(IEnumerable<CS_TeamsBot> settings);

        // WebRTC
        Task RemoveWebRtc();
        Task<CS_WebRtcSettings> GetWebRtcSettings();
        Task SaveWebRtcSettings(CS_WebRtcSettings settings);

        // WebRTC Email Template
        Task<IEnumerable<CS_WebRtcEmailTemplate>> GetWebRtcEmailTemplate();
        /// <summary>
        /// There are three read widths: all templates, those of one hybrid device, or the single
        /// template for one device and studio.
        /// </summary>
        Task<IEnumerable<CS_WebRtcEmailTemplate>> GetWebRtcEmailTemplate(string hybridDeviceId);
        Task<CS_WebRtcEmailTemplate> GetWebRtcEmailTemplate(string hybridDeviceId, int studio);
        /// <summary>
        /// Save and both removes in this group return a bool instead of a plain Task.
        /// </summary>
        Task<bool> SaveWebRtcEmailTemplate(CS_WebRtcEmailTemplate emailTemplate);
        Task<bool> RemoveWebRtcEmailTemplate(string hybridDeviceId, int studio);
        Task<bool> RemoveWebRtcEmailTemplate(string hybridDeviceId);

        // WebRTC Client Settings 
        Task<IEnumerable<CS_WebRtcClientSettings>> GetWebRtcClientSettings();
        /// <summary>
        /// Keyed the same way as the email templates: all entries, one device, or one device and
        /// studio.
        /// </summary>
        Task<IEnumerable<CS_WebRtcClientSettings>> GetWebRtcClientSettings(string hybridDeviceId);
        Task<CS_WebRtcClientSettings> GetWebRtcClientSettings(string hybridDeviceId, int studio);
        Task<bool> SaveWebRtcClientSettings(CS_WebRtcClientSettings settings);
        Task<bool> RemoveWebRtcClientSettings(string hybridDeviceId, int studio);
        Task<bool> RemoveWebRtcClientSettings(string hybridDeviceId);

        // Hybrid Device Database Connection
        Task SaveHybridDatabaseConnection(CS_HybridDatabaseConnection settings);
        /// <summary>
        /// The single-entry lookup needs both device and studio, and there is no per-device list
        /// query in this group.
        /// </summary>
        Task<CS_HybridDatabaseConnection> GetHybridDatabaseConnection(string hybridDeviceId, int studio);
        Task<IEnumerable<CS_HybridDatabaseConnection>> GetHybridDatabaseConnection();
        /// <summary>
        /// Removal comes in three widths: one whole device id, one device and studio, or
        /// everything.
        /// </summary>
        Task RemoveHybridDatabaseConnection(string hybridDeviceId);
        Task RemoveHybridDatabaseConnection(string hybridDeviceId, int studio);
        Task RemoveAllHybridDatabaseConnections();

        // Hybrid Device Zone Configuration
        Task SaveHybridZoneConfiguration(CS_HybridZoneConfiguration settings);
        /// <summary>
        /// This group has no studio key, and the parameterless GetHybridZoneConfiguration returns
        /// the full collection.
        /// </summary>
        Task<IEnumerable<CS_HybridZoneConfiguration>> GetHybridZoneConfigurations(string hybridDeviceId);
        Task<IEnumerable<CS_HybridZoneConfiguration>> GetHybridZoneConfiguration();
        Task RemoveHybridZoneConfiguration(string hybridDeviceId);
        Task RemoveAllHybridZoneConfigurations();

        //Communication Add-In
        // Email sender Configuration
        Task SaveEmailSenderConfig(CS_EmailSenderConfig senderConfig);
        /// <summary>
        /// Shaped like the database connection group: one entry by device and studio, or all
        /// entries.
        /// </summary>
        Task<CS_EmailSenderConfig> GetEmailSenderConfig(string hybridDeviceId, int studio);
        Task<IEnumerable<CS_EmailSenderConfig>> GetEmailSenderConfig();
        Task RemoveEmailSenderConfig(string hybridDeviceId);
        Task RemoveEmailSenderConfig(string hybridDeviceId, int studio);
        Task RemoveAllEmailSenderConfig();

        // NDI settings
        Task SaveNdiSettings(CS_NdiSettings ndiSettings);
        /// <summary>
        /// Same get and remove shapes as the email sender group.
        /// </summary>
        Task<CS_NdiSettings> GetNdiSettings(string hybridDeviceId, int studio);
        Task<IEnumerable<CS_NdiSettings>> GetNdiSettings();
        Task RemoveNdiSettings(string hybridDeviceId);
        Task RemoveNdiSettings(string hybridDeviceId, int studio);
        Task RemoveAllNdiSettings();

        // WhatsApp
        Task<CS_WhatsAppSettings> GetWhatsAppSettings(string hybridDeviceId, int studio);
        Task SaveWhatsAppSettings(CS_WhatsAppSettings settings);
        /// <summary>
        /// Per-studio WhatsApp settings have no per-device or remove-all variant, unlike the groups
        /// above.
        /// </summary>
        Task RemoveWhatsAppSettings(string hybridDeviceId, int studio);
        /// <summary>
        /// Takes no argument and returns a collection; it is the only member with an Async suffix.
        /// </summary>
        Task<IEnumerable<CS_WhatsAppSettings>> GetAllWhatsAppSettingsByPhoneAsync();
        /// <summary>
        /// Connection settings are a single model with their own save and remove, separate from the
        /// per-studio entries.
        /// </summary>
        Task<CS_WhatsAppConnectionSettings> GetWhatsAppConnectionSettings();
        Task SaveWhatsAppConnectionSettings(CS_WhatsAppConnectionSettings settings);
        Task RemoveWhatsAppConnection();

        // Monitoring
        Task<CS_MonitoringSettings> GetMonitoringSettings();
        /// <summary>
        /// Like general settings, this section has a parameterless read and a whole-model save.
        /// </summary>
        Task SaveMonitoringSettings(CS_MonitoringSettings settings);

        // Connection Quality
        Task<CS_ConnectionQualitySettings> GetConnectionQualitySettings();
        Task SaveConnectionQualitySettings(CS_ConnectionQualitySettings settings);
    }
}
