using BravoTo.Module.Configuration.Models;
using BravoTo.Module.Core.Models;
using BravoTo.Module.HybridDatabaseAccess.Models;
using BravoTo.WebHost.Models;
using BravoTo.WebHost.Models.ApiModels;
using Microsoft.AspNetCore.Http;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace BravoTo.WebHost.Services.Configuator
{
    /// <summary>
    /// Contract for reading and changing the server configuration. Setters that take writeToConfig
    /// only persist to the config store when it is true; the default differs per setter, so check
    /// it before calling.
    /// </summary>
    public interface ICollaborationServerConfiguration
    {
        Task Initialize();

        /// <summary>
        /// isEncrypted tells how the passed config is to be read; modifyConfig and
        /// deleteExistingFiles control whether the current state is changed and whether existing
        /// files are removed first.
        /// </summary>
        Task LoadConfig(Config config, bool isEncrypted, bool modifyConfig, bool deleteExistingFiles = false);

        Task<Config> GetConfigFromConfigBase();

        GeneralSettingsModel GetGeneralSettings();

        /// <summary>
        /// With writeToConfig left false the change is not written to the config store.
        /// </summary>
        Task SetGeneralSettings(GeneralSettingsModel settings, bool writeToConfig = false);

        Task<IEnumerable<HybridDeviceSettingsModel>> GetHybridDeviceSettings();

        /// <summary>
        /// Looks up the settings of a single hybrid device by its id.
        /// </summary>
        Task<HybridDeviceSettingsModel> GetHybridDeviceSettings(string id);

        Task SetHybridDeviceSettings(HybridDeviceSettingsModel hybridDeviceSettings);

        Task RemoveHybridDeviceSettings(string id);

        /// <summary>
        /// Returns the device Id from the DeviceName<br/>
        /// </summary>
        /// <returns>Returns null if not found</returns>
        Task<string> GetHybridDeviceIdFromDeviceName(string deviceName);

        PbxSettingsModel GetPbxSettings();

        Task SetPbxSettings(PbxSettingsModel settings, bool writeToConfig = false);

        SecuritySettingsModel GetSecuritySettings();

        Task SetSecuritySettings(SecuritySettingsModel settings, bool writeToConfig = false);

        TeamsConnectionSettingsModel GetTeamsConnectionSettings();

        Task SetTeamsConnectionSettings(TeamsConnectionSettingsModel connectionSettings, bool writeToConfig = false);

        Task<TeamsBotRegistrationModel> GetTeamsBotConfig(string hybridDeviceId, int studio);

        /// <summary>
        /// Unlike most setters, this one persists by default, and it returns a result object rather
        /// than throwing for the outcome of the bot update.
        /// </summary>
        Task<UpdateMsTeamsBotResult> SetTeamsBotConfig(string hybridDeviceId, int studio, TeamsBotRegistrationModel botConfig, bool writeToConfig = true);

        /// <summary>
        /// Default does not persist, so a removal alone is not written to the config store.
        /// </summary>
        Task RemoveTeamsBotConfig(string hybridDeviceId, int studio, bool writeToConfig = false);

        Task<TeamsMonitorModel> GetTeamsMonitor();

        WebRtcSettingsModel GetWebRtcSettings();

        Task SetWebRtcSettings(WebRtcSettingsModel settings, bool writeToConfig = false);

        /// <summary>
        /// Returns the configured local address, if any.
        /// </summary>
        Task<WhatsAppConnectionSettingsModel> GetWhatsAppConnectionSettings();

        /// <summary>
        /// Updates (existing) configuration values for Local address and Verify Token. Only values that were provided in WhatsAppConnectSettings are updated.
        /// </summary>
        Task SetWhatsAppConnectionSettings(WhatsAppConnectionSettingsModel settings);

        /// <summary>
        /// Returns the configured (or generated if never configured) credentials to access the WebHook that is called from the WhatsApp gateway.
        /// </summary>
        /// <returns>Returns a ValueTuple with (username, password)</returns>
        Task<(string username, string password)> GetWhatsAppWebhookCredentials();

        /// <summary>
        /// Returns the list or configured server URLs<br/>
        /// </summary>
        IReadOnlyList<string> GetPublicServerUrls();

        /// <summary>
        /// Returns all configured templates; the single-template lookup is GetWebRtcMailTemplate.
        /// </summary>
        Task<IEnumerable<WebRtcEmailTemplate>> GetWebRtcEmailTemplate();

        /// <summary>
        /// Returns a specific template if configured, otherwise null.
        /// </summary>
        Task<WebRtcEmailTemplate> GetWebRtcMailTemplate(string hybridDeviceId, int studio);

        /// <summary>
        /// Returns the configured settings. If no settings were yet configured, the default settings will be returned.
        /// </summary>
        Task<WebRtcClientSettingsModel> GetWebRtcClientSettings(string hybridDeviceId, int studio);

        /// <summary>
        /// The logo is only applied when updateLogo is true, which lets a caller keep the current
        /// logo by passing false.
        /// </summary>
        Task SetWebRtcClientSettings(string hybridDeviceId, int studio, WebRtcClientSettingsModel settings, IFormFile logo, bool updateLogo, WebRtcEmailTemplate mailTemplate);

        /// <summary>
        /// Removes the client settings for the given device and studio.
        /// </summary>
        Task RemoveWebRtcClientSettings(string hybridDeviceId, int studio, bool removeLogo = true);

        /// <summary>
        /// Sessions are scoped to one device and studio pair; the same pair identifies client
        /// settings, templates and NDI settings.
        /// </summary>
        Task<IEnumerable<WebRtcSessionInfoWithLink>> GetWebRtcSessions(string hybridDeviceId, int studio);

        /// <summary>
        /// Returns the stored information about this call session including all meeting details, specific settings and the logo id (without link and units).
        /// </summary>
        Task<WebRtcSessionModel> GetWebRtcSessionInfo(string webRtcLinkId, string hybridDeviceId, int studio);

        /// <summary>
        /// Creates the full link for the given session data.
        /// </summary>
        string BuildWebRtcSessionLink(string baseUrl, string webRtcLinkId, string hybridDeviceId, int studio);

        /// <summary>
        /// The outcome of sending is reported in the returned result.
        /// </summary>
        Task<SendEmailResult> SendWebRtcInvitation(string webRtcLinkId, string hybridDeviceId, int studio);

        Task SetHybridDatabaseConnection(HybridDatabaseConnectionInfoModel dbConnectionInfo);

        Task SetHybridZoneConfiguration(HybridZoneConfigurationInfoModel zoneConfigInfo);

        Task<List<HybridZoneConfigurationInfoModel>> GetHybridZoneConfigurations(string hybridDeviceId);

        Task SetEmailSenderConfig(string hybridDeviceId, int studio, EmailSenderConfigModel senderConfig);

        Task<EmailSenderConfigModel> GetEmailSenderConfig(string hybridDeviceId, int studio);

        Task RemoveEmailSenderConfig(string hybridDeviceId, int studio);

        Task<SendEmailResult> SendTestEmail(TestEmailSettingsModel config);

        AzureAdAuthSettings GetAzureAdAuthSettings();

        bool SetAzureAdAuthSettings(AzureAdAuthSettings authSettings);

        /// <summary>
        /// By default the logo is removed and the NDI sender is reset along with the settings.
        /// </summary>
        Task RemoveNdiSettings(string hybridDeviceId, int studio, bool removeLogo = true, bool resetNdiSender = true);

        Task SetNdiSettings(string hybridDeviceId, int studio, NdiSettingsModel settings, IFormFile logo, bool updateLogo);

        Task<NdiSettingsModel> GetNdiSettings(string hybridDeviceId, int studio);

        /// <summary>
        /// Returns the list of all available WebRTC client settings.
        /// </summary>
        Task<IEnumerable<WebRtcClientSettingsModel>> GetWebRtcClientSettings();

        /// <summary>
        /// Performs a database check to ensure connectivity. If successful it marks the successfull connection in the status info. On error, it marks the connection as bad.
        /// </summary>
        /// <param name="hybridDeviceId">Optional, if not filled, we will get the base hybrid device name.</param>
        Task<CheckDbConnectionResult> CheckHybridDatabaseConnection(string hybridDeviceId, int studio);

        /// <summary>
        /// Returns the connection info for one device and studio pair.
        /// </summary>
        Task<HybridDatabaseConnectionInfoModel> GetHybridDatabaseConnection(string hybridDeviceId, int studio);

        void StartPbxRecorder();

        void StopPbxRecorder();

        /// <summary>
        /// Returns the log produced by the PBX recorder, which is started and stopped by the two
        /// methods above.
        /// </summary>
        PbxLogFile GetPbxLogFile();

        bool IsPbxRecorderRunning();

        /// <summary>
        /// Setting / Interface Voor het testen van toegang tot MS Graph API
        /// </summary>
        Task<BravoTo.Module.GraphApiInterface.Models.GraphApiAccessTestResult> TestMsTeamsGraphApi(string hybridDeviceId, int studio);

        /// <summary>
        /// Returns the current WebRTC settings as it was read by the client application. This indicates what the clients are actually using, so it's more interesting during trouble shooting.
        /// </summary>
        HybridClientWebRtcSettings GetHybridClientWebRtcSettings();

        /// <summary>
        /// Like the other setters, the reset is only persisted when writeToConfig is true.
        /// </summary>
        Task ResetTeamsConnectionSettings(bool writeToConfig = false);

        /// <summary>
        /// Gets a list of all NDI sources which are currently available.
        /// </summary>
        IEnumerable<BravoTo.Module.Ndi.Models.NdiSourceInfo> GetAvailableNdiSources();

        /// <summary>
        /// Obtains the WhatsApp studio settings for the given discriminators.<br/>
        /// <br/>
        /// Note:<br/>
        /// Only settings explicitly addressed for the studio will be returned, no defaults will be applied.
        /// </summary>
        Task<WhatsAppSettingsModel> GetWhatsAppSettings(string hybridDeviceId, int studio, bool includeInactive = false);

        /// <summary>
        /// Assigns or updates a WhatsApp studio setting. This will make sure that the (global) phone-number is not assigned to another studio and is licensed.
        /// </summary>
        Task SetWhatsAppSettings(string deviceId, int studio, WhatsAppSettingsModel config);

        /// <summary>
        /// Removes the assignment for the given studio-discriminators.
        /// </summary>
        Task RemoveWhatsAppSettings(string deviceId, int studio);

        Task<List<WhatsAppSettingsModel>> GetAllWhatsAppSettingsByPhoneAsync(string phoneNumber);

        /// <summary>
        /// Returns all studios which have a WhatsApp phone-number assigned
        /// </summary>
        Task<List<WhatsAppSettingsModel>> GetAllWhatsAppSettingsAsync();

        /// <summary>
        /// Returns the ApiKey of the WhatsApp BSP for the given Studio.
        /// </summary>
        Task<string> GetWhatsAppApiKey(string deviceName, int studio);

        /// <summary>
        /// Returns a bool reporting the outcome of switching the studio's WhatsApp assignment on or
        /// off.
        /// </summary>
        Task<bool> SetWhatsAppActiveAsync(string deviceId, int studio, bool active);

        /// <summary>
        /// Returns null when no other studio has this phone number active, which lets a caller
        /// check for a conflict before activating.
        /// </summary>
        Task<WhatsAppSettingsModel?> GetOtherActiveWhatsAppStudioAsync(string deviceId, int studio, string phoneNumber);

        /// <summary>
        /// Nullable result: null means no monitoring settings are available.
        /// </summary>
        Task<MonitoringSettingsModel?> GetMonitoringSettings();

        /// <summary>
        /// Persists by default, unlike the general, PBX and security setters.
        /// </summary>
        Task SetMonitoringSettings(MonitoringSettingsModel settings, bool writeToConfig = true);

        Task<ConnectionQualitySettingsModel?> GetConnectionQualitySettings();

        Task SetConnectionQualitySettings(ConnectionQualitySettingsModel settings, bool writeToConfig = true);

        /// <summary>
        /// Notification state is keyed per check key; null means no state is stored for that key.
        /// </summary>
        Task<CS_MonitorNotificationState?> GetMonitoringNotificationState(string checkKey);

        Task<IReadOnlyList<CS_MonitorNotificationState>> GetAllMonitoringNotificationStates();

        Task SaveMonitoringNotificationState(CS_MonitorNotificationState state);

        /// <summary>
        /// Removes the stored state for one check key.
        /// </summary>
        Task ClearMonitoringNotificationState(string checkKey);
    }
}
