/*
 * Bridges the persisted configuration store and the running CollaborationServer. Getters mostly
 * read store records and map them to UI models. Setters write records and, where a live tool
 * exists, push the same values into it. Initialize builds the running state from the store.
 * LoadConfig tears that state down, optionally replaces the stored sections with an imported
 * Config, and then calls Initialize. Secrets pass through Encrypt on the way into the store and
 * through Decrypt on the way out. Logo files live under wwwroot, named after the device id and
 * studio of the record that points to them.
 */
using BravoTo.Module.Configuration;
using BravoTo.Module.Configuration.Models;
using BravoTo.Module.Core.App;
using BravoTo.Module.Core.CollaborationTools;
using BravoTo.Module.Core.Models;
using BravoTo.Module.Core.Models.Teams;
using BravoTo.Module.Core.Services.Email;
using BravoTo.Module.HybridDatabaseAccess.Models;
using BravoTo.WebHost.Constants;
using BravoTo.WebHost.Logging;
using BravoTo.WebHost.Models;
using BravoTo.WebHost.Models.ApiModels;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json.Linq;
using Serilog;
using Serilog.Events;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace BravoTo.WebHost.Services.Configuator
{
    /// <summary>
    /// Reads and writes the settings through the config store (IMcsConfigBase) and applies them to the
    /// running CollaborationServer. Secrets are kept encrypted in the store (the *Enc fields).
    /// </summary>
    public class CollaborationServerConfiguration : ICollaborationServerConfiguration
    {
        /// <summary>
        /// Configuration key whose value SendWebRtcInvitation passes to
        /// InvitationManagerEmailBuilder.TryBuild, together with the device id and the studio.
        /// </summary>
        private const string WebRtcInvitationManagerDataFilePathSetting = "WebRtcInvitationManager:DataFilePath";

        private readonly IMcsConfigBase _configBase;
        /// <summary>
        /// The running server. Its hybrid devices, PBX settings and collaboration tools are
        /// created, updated and removed from here.
        /// </summary>
        private readonly CollaborationServer _collaborationServer;
        /// <summary>
        /// Handed to CreateMicrosoftTeams when this class creates the Teams tool.
        /// </summary>
        private readonly TeamsRoutes _teamsRoutes;
        /// <summary>
        /// Turns a WebRTC link id, device id and studio into the encrypted id that appears in guest
        /// and calendar links.
        /// </summary>
        private readonly IWebRtcLinkEncryptionService _linkEncryptionService;
        /// <summary>
        /// Read for the AzureAd section and for the invitation manager data file path.
        /// </summary>
        private readonly IConfiguration _configuration;
        /// <summary>
        /// Supplies ContentRootPath for appsettings.json and the web root used for logo files.
        /// </summary>
        private readonly IHostingEnvironment _environment;
        private readonly ILogger _logger;

        public CollaborationServerConfiguration(
            IMcsConfigBase configBase,
            CollaborationServer collaborationServer,
            TeamsRoutes teamsRoutes,
            IWebRtcLinkEncryptionService linkEncryptionService,
            IConfiguration configuration,
            IHostingEnvironment environment,
            ILogger logger)
        {
            _configBase = configBase;
            _collaborationServer = collaborationServer;
            _teamsRoutes = teamsRoutes;
            _linkEncryptionService = linkEncryptionService;
            _configuration = configuration;
            _environment = environment;
            // Every log entry from this class carries the global context property.
            _logger = logger.ForContext("context", LogContext.GLOBAL);
        }

        #region Load / export

        /// <summary>
        /// Only adds to the running server and removes nothing. LoadConfig runs the removals before
        /// calling it.
        /// </summary>
        public async Task Initialize()
        {
            _logger.Information("Loading the configuration into the collaboration server.");

            var connectionQuality = await _configBase.GetConnectionQualitySettings();
            // Connection quality is pushed only when a record exists, so the tool's own settings
            // stay in place otherwise.
            if (connectionQuality != null)
                _collaborationServer.CollaborationTools.SetConnectionQualitySettings(ConnectionQualitySettingsModel.FromConfig(connectionQuality).ToCore());

            foreach (var device in await _configBase.GetHybridDeviceSettings())
            {
                // The stored device type is an integer, and it is cast to HybridDeviceType for the
                // running server.
                _collaborationServer.AddHybridDevice(new HybridDeviceConfig { DeviceName = device.DeviceName, Type = (HybridDeviceType)device.DeviceType });
            }

            var pbx = await _configBase.GetPbxSettings();
            // The PBX is configured only when an IP is stored; a record with an empty IP is
            // ignored.
            if (pbx != null && !string.IsNullOrEmpty(pbx.Ip))
                _collaborationServer.SetPbxSettings(new PbxSettings { Ip = pbx.Ip, Port = pbx.Port });

            foreach (var ndi in await _configBase.GetNdiSettings())
            {
                // NDI senders are addressed by device name. A record whose device no longer exists
                // yields a null name and is skipped.
                var deviceName = (await _configBase.GetHybridDeviceSettings(ndi.HybridDeviceId))?.DeviceName;
                if (deviceName != null)
                    _collaborationServer.CollaborationTools.SetNdiSenderConfig(ToNdiConfig(deviceName, ndi));
            }

            var webRtc = await _configBase.GetWebRtcSettings();
            // The WebRTC tool is created only when a base URL is stored.
            if (!string.IsNullOrEmpty(webRtc?.BaseUrl))
                await _collaborationServer.CollaborationTools.CreateWebRtc(ToCoreWebRtcSettings(ConfigurationSettingsParser.ParseWebRtcSettings(webRtc)));

            var whatsApp = await _configBase.GetWhatsAppConnectionSettings();
            // WhatsApp runs on the same core WebRtcSettings type, built by the
            // ToCoreWebRtcSettings overload for WhatsApp settings. It is created only when a
            // public server URL is stored.
            if (!string.IsNullOrEmpty(whatsApp?.PublicServerUrl))
                await _collaborationServer.CollaborationTools.CreateWhatsApp(ToCoreWebRtcSettings(ConfigurationSettingsParser.ParseWhatsAppConnectionSettings(whatsApp)));

            var teams = await _configBase.GetTeamsConnectionSettings();
            // Bots are applied only after the connection, because ApplyTeamsBot fails when no
            // Teams tool exists.
            if (!string.IsNullOrEmpty(teams?.ServerUrl))
            {
                await ApplyTeamsConnectionSettings(ConfigurationSettingsParser.ParseTeamsConnectionSettings(teams));
                foreach (var bot in await _configBase.GetTeamsBotRegistrations())
                {
                    await ApplyTeamsBot(bot);
                }
            }
        }

        /// <summary>
        /// A null config becomes an empty Config. With modifyConfig set, each list section of the
        /// store is then cleared and nothing is written back into it.
        /// </summary>
        public async Task LoadConfig(Config config, bool isEncrypted, bool modifyConfig, bool deleteExistingFiles = false)
        {
            config ??= new Config();
            // A plain-text import carries its secrets unencrypted. They are encrypted in place
            // first, so the store receives encrypted values.
            if (!isEncrypted)
                EncryptSecrets(config);

            // Stop everything that runs on the current settings.
            await _collaborationServer.CollaborationTools.RemoveAllCollaborationTools();
            // The running state is torn down before any store change, so Initialize later starts
            // from an empty server.
            _collaborationServer.CollaborationTools.RemoveAllNdiSenderConfigs();
            _collaborationServer.RemoveAllHybridDevices();
            _collaborationServer.ResetPbx();

            // Only the files directly in the two logo folders are deleted; the folders themselves
            // remain.
            if (deleteExistingFiles)
            {
                DeleteFolderFiles(SystemConstants.WebRtcClientLogosFolder);
                DeleteFolderFiles(SystemConstants.NdiLogosFolder);
            }

            // With modifyConfig false the store is left as it is, and Initialize below reloads the
            // running server from the current records.
            if (modifyConfig)
            {
                await _configBase.SaveGeneralSettings(config.General);
                await _configBase.SavePbxSettings(config.Pbx);
                await _configBase.SaveSecuritySettings(config.Security);

                // Each section follows the same pattern: remove everything, then save the imported
                // items. The store ends up holding exactly the imported records, and a null list
                // leaves the section empty.
                await _configBase.RemoveAllHybridDeviceSettings();
                foreach (var device in config.HybridDevices ?? new CS_HybridDeviceSettings[0])
                    await _configBase.SaveHybridDeviceSettings(device);

                await _configBase.RemoveTeams();
                if (config.Teams?.Connection != null)
                    await _configBase.SaveTeamsConnectionSettings(config.Teams.Connection);
                // Bots are saved as one list, and an empty array is written when the import has
                // none.
                await _configBase.SaveTeamsBotRegistrations(config.Teams?.Bots ?? new CS_TeamsBot[0]);

                await _configBase.RemoveWebRtc();
                if (config.WebRtc?.Settings != null)
                    await _configBase.SaveWebRtcSettings(config.WebRtc.Settings);
                foreach (var clientSettings in config.WebRtc?.ClientSettings ?? new CS_WebRtcClientSettings[0])
                    await _configBase.SaveWebRtcClientSettings(clientSettings);
                foreach (var template in config.WebRtc?.EmailTemplates ?? new CS_WebRtcEmailTemplate[0])
                    await _configBase.SaveWebRtcEmailTemplate(template);

                await _configBase.RemoveAllHybridDatabaseConnections();
                foreach (var connection in config.HybridDatabaseConnections ?? new CS_HybridDatabaseConnection[0])
                    await _configBase.SaveHybridDatabaseConnection(connection);

                await _configBase.RemoveAllHybridZoneConfigurations();
                foreach (var zone in config.HybridZoneConfigurations ?? new CS_HybridZoneConfiguration[0])
                    await _configBase.SaveHybridZoneConfiguration(zone);

                await _configBase.RemoveAllEmailSenderConfig();
                foreach (var sender in config.EmailSenderConfigs ?? new CS_EmailSenderConfig[0])
                    await _configBase.SaveEmailSenderConfig(sender);

                await _configBase.RemoveAllNdiSettings();
                foreach (var ndi in config.NdiSettings ?? new CS_NdiSettings[0])
                    await _configBase.SaveNdiSettings(ndi);

                // The WhatsApp settings are removed one by one by device id and studio. The list
                // is copied with ToList before the loop removes entries.
                foreach (var whatsApp in (await _configBase.GetAllWhatsAppSettingsByPhoneAsync()).ToList())
                    await _configBase.RemoveWhatsAppSettings(whatsApp.HybridDeviceId, whatsApp.Studio);
                foreach (var whatsApp in config.WhatsAppSettings ?? new CS_WhatsAppSettings[0])
                    await _configBase.SaveWhatsAppSettings(whatsApp);

                await _configBase.RemoveWhatsAppConnection();
                if (config.WhatsAppConnection != null)
                    await _configBase.SaveWhatsAppConnectionSettings(config.WhatsAppConnection);

                await _configBase.SaveMonitoringSettings(config.Monitoring);
                await _configBase.SaveConnectionQualitySettings(config.ConnectionQuality);
            }

            // Runs in both modes, so the running server always matches the store when LoadConfig
            // finishes.
            await Initialize();
        }

        /// <summary>
        /// Exports the stored records as they are, with secrets still in their encrypted *Enc
        /// fields. The result therefore suits LoadConfig with isEncrypted true. List sections may
        /// come out null where the store returns null.
        /// </summary>
        public async Task<Config> GetConfigFromConfigBase()
        {
            return new Config
            {
                General = await _configBase.GetGeneralSettings(),
                Pbx = await _configBase.GetPbxSettings(),
                Security = await _configBase.GetSecuritySettings(),
                HybridDevices = (await _configBase.GetHybridDeviceSettings()).ToArray(),
                Teams = new TeamsConfig
                {
                    Connection = await _configBase.GetTeamsConnectionSettings(),
                    Bots = (await _configBase.GetTeamsBotRegistrations())?.ToArray()
                },
                WebRtc = new WebRtcConfig
                {
                    Settings = await _configBase.GetWebRtcSettings(),
                    ClientSettings = (await _configBase.GetWebRtcClientSettings())?.ToArray(),
                    EmailTemplates = (await _configBase.GetWebRtcEmailTemplate())?.ToArray()
                },
                HybridDatabaseConnections = (await _configBase.GetHybridDatabaseConnection())?.ToArray(),
                HybridZoneConfigurations = (await _configBase.GetHybridZoneConfiguration())?.ToArray(),
                EmailSenderConfigs = (await _configBase.GetEmailSenderConfig())?.ToArray(),
                NdiSettings = (await _configBase.GetNdiSettings())?.ToArray(),
                WhatsAppSettings = (await _configBase.GetAllWhatsAppSettingsByPhoneAsync())?.ToArray(),
                WhatsAppConnection = await _configBase.GetWhatsAppConnectionSettings(),
                Monitoring = await _configBase.GetMonitoringSettings(),
                ConnectionQuality = await _configBase.GetConnectionQualitySettings()
            };
        }

        #endregion

        #region General, PBX, security

        public GeneralSettingsModel GetGeneralSettings()
        {
            // The log level is read from the live switch, not from the store.
            return new GeneralSettingsModel { LogLevel = (int)LoggingLevelSwitches.LogLevelSwitch.MinimumLevel };
        }

        public async Task SetGeneralSettings(GeneralSettingsModel settings, bool writeToConfig = false)
        {
            // The integer is cast to Serilog's LogEventLevel: 0 is Verbose, 2 is Information and 5
            // is Fatal.
            LoggingLevelSwitches.LogLevelSwitch.MinimumLevel = (LogEventLevel)settings.LogLevel;
            if (writeToConfig)
                await _configBase.SaveGeneralSettings(new CS_GeneralSettings());
        }

        public PbxSettingsModel GetPbxSettings()
        {
            // Waits synchronously on the store task, because this getter is not async.
            var stored = _configBase.GetPbxSettings().Result;
            // With no stored PBX the model starts with an empty IP.
            var settings = stored != null ? ConfigurationSettingsParser.ParsePbxSettings(stored) : new PbxSettingsModel { Ip = "" };
            // The local IPv4 addresses are offered as choices for the PBX IP.
            settings.AvailableIps = GetLocalIpAddresses();
            return settings;
        }

        public async Task SetPbxSettings(PbxSettingsModel settings, bool writeToConfig = false)
        {
            if (writeToConfig)
                await _configBase.SavePbxSettings(ConfigurationSettingsParser.ParsePbxSettings(settings));

            // The running server is updated whether or not the settings were persisted.
            _collaborationServer.SetPbxSettings(new PbxSettings { Ip = settings.Ip, Port = settings.Port });
        }

        public SecuritySettingsModel GetSecuritySettings()
        {
            return ConfigurationSettingsParser.ParseSecuritySettings(_configBase.GetSecuritySettings().Result);
        }

        /// <summary>
        /// Security settings are only persisted; nothing is applied to the running server here.
        /// </summary>
        public async Task SetSecuritySettings(SecuritySettingsModel settings, bool writeToConfig = false)
        {
            if (writeToConfig)
                await _configBase.SaveSecuritySettings(ConfigurationSettingsParser.ParseSecuritySettings(settings));
        }

        public IReadOnlyList<string> GetPublicServerUrls()
        {
            var urls = new List<string>
            {
                _configBase.GetTeamsConnectionSettings().Result?.ServerUrl,
                _configBase.GetWebRtcSettings().Result?.BaseUrl,
                _configBase.GetWhatsAppConnectionSettings().Result?.PublicServerUrl
            };
            // Absent sections and blank URLs are dropped. With only WebRTC configured, for
            // example, the list holds one URL.
            return urls.Where(u => !string.IsNullOrWhiteSpace(u)).ToList();
        }

        private static List<string> GetLocalIpAddresses()
        {
            // Collects the IPv4 unicast addresses of the interfaces that are up, without
            // duplicates. IPv6 addresses are filtered out.
            return NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up)
                .SelectMany(n => n.GetIPProperties().UnicastAddresses)
                .Where(a => a.Address.AddressFamily == AddressFamily.InterNetwork)
                .Select(a => a.Address.ToString())
                .Distinct()
                .ToList();
        }

        #endregion

        #region Hybrid devices

        public async Task<IEnumerable<HybridDeviceSettingsModel>> GetHybridDeviceSettings()
        {
            // Every stored device is mapped; the list is empty when none exist.
            return (await _configBase.GetHybridDeviceSettings()).Select(ConfigurationSettingsParser.ParseHybridDeviceSettings).ToList();
        }

        public async Task<HybridDeviceSettingsModel> GetHybridDeviceSettings(string id)
        {
            var settings = await _configBase.GetHybridDeviceSettings(id);
            // Returns null for an unknown id.
            return settings != null ? ConfigurationSettingsParser.ParseHybridDeviceSettings(settings) : null;
        }

        public async Task SetHybridDeviceSettings(HybridDeviceSettingsModel hybridDeviceSettings)
        {
            // The previous record is read before the save, so its old name is known when the
            // running device must be swapped out.
            var existing = string.IsNullOrEmpty(hybridDeviceSettings.Id) ? null : await _configBase.GetHybridDeviceSettings(hybridDeviceSettings.Id);
            var stored = ConfigurationSettingsParser.ParseHybridDeviceSettings(hybridDeviceSettings);
            await _configBase.SaveHybridDeviceSettings(stored);
            // The id of the saved record is copied back into the caller's model.
            hybridDeviceSettings.Id = stored.Id;

            // The store refuses a second device of the same name; only a device it holds is started.
            var saved = await _configBase.GetHybridDeviceSettings(stored.Id);
            // If the store did not take the requested name, the names differ and the method
            // returns before the running devices are touched.
            if (saved == null || saved.DeviceName != hybridDeviceSettings.DeviceName)
                return;

            // The running device is found by its old name and removed before re-adding. This
            // covers a rename as well as an unchanged name.
            if (existing != null)
                _collaborationServer.RemoveHybridDevice(existing.DeviceName);
            _collaborationServer.AddHybridDevice(new HybridDeviceConfig { DeviceName = saved.DeviceName, Type = (HybridDeviceType)saved.DeviceType });
        }

        public async Task RemoveHybridDeviceSettings(string id)
        {
            var device = await _configBase.GetHybridDeviceSettings(id);
            if (device == null)
                return;

            var hybridDevice = _collaborationServer.GetHybridDevice(device.DeviceName);
            // An unknown device type counts as zero studios, so the per-studio cleanup below is
            // skipped.
            int studioCount = Module.Core.Constants.HybridConstants.HybridDevices.TryGetValue((HybridDeviceType)device.DeviceType, out var deviceInfo) ? deviceInfo.StudioCount : 0;
            // Studios run from 1 to StudioCount. Bots and WhatsApp records are removed from the
            // running tools and the store, and the NDI sender is reset by device name.
            for (int studio = 1; studio <= studioCount; studio++)
            {
                await RemoveTeamsBotConfig(id, studio, true);
                await RemoveWhatsAppSettings(id, studio);
                _collaborationServer.CollaborationTools.ResetNdiSenderConfig(device.DeviceName, studio);
            }

            // These removals are keyed by device id alone and cover every studio of the device.
            await _configBase.RemoveWebRtcClientSettings(id);
            await _configBase.RemoveWebRtcEmailTemplate(id);
            await _configBase.RemoveHybridDatabaseConnection(id);
            await _configBase.RemoveHybridZoneConfiguration(id);
            await _configBase.RemoveEmailSenderConfig(id);
            await _configBase.RemoveNdiSettings(id);
            // The device record goes last, because GetDeviceName returns null once it is gone.
            await _configBase.RemoveHybridDeviceSettings(id);

            // The running device was looked up before the removals, and it is removed only if it
            // existed.
            if (hybridDevice != null)
                _collaborationServer.RemoveHybridDevice(device.DeviceName);
        }

        public async Task<string> GetHybridDeviceIdFromDeviceName(string deviceName)
        {
            // Matches the name exactly and returns the first such device's id. It returns null
            // when no device has the name.
            return (await _configBase.GetHybridDeviceSettings()).FirstOrDefault(d => d.DeviceName == deviceName)?.Id;
        }

        private async Task<string> GetDeviceName(string hybridDeviceId)
        {
            return (await _configBase.GetHybridDeviceSettings(hybridDeviceId))?.DeviceName;
        }

        #endregion

        #region Microsoft Teams

        public TeamsConnectionSettingsModel GetTeamsConnectionSettings()
        {
            var stored = _configBase.GetTeamsConnectionSettings().Result;
            // With no stored connection, an empty record is parsed, so the page still gets a
            // model.
            var settings = ConfigurationSettingsParser.ParseTeamsConnectionSettings(stored ?? new CS_TeamsConnection());
            // The certificate list is rebuilt on each call.
            settings.AvailableCertificates = GetAvailableCertificates();
            return settings;
        }

        public async Task SetTeamsConnectionSettings(TeamsConnectionSettingsModel connectionSettings, bool writeToConfig = false)
        {
            if (writeToConfig)
                await _configBase.SaveTeamsConnectionSettings(ConfigurationSettingsParser.ParseTeamsConnectionSettings(connectionSettings));

            // Records whether the Teams tool was missing before ApplyTeamsConnectionSettings
            // creates it.
            bool created = !_collaborationServer.CollaborationTools.TryGetMicrosoftTeams(out _);
            await ApplyTeamsConnectionSettings(connectionSettings);
            // Bots are replayed only into a freshly created tool. An existing tool already holds
            // its registrations.
            if (created)
            {
                foreach (var bot in await _configBase.GetTeamsBotRegistrations())
                    await ApplyTeamsBot(bot);
            }
        }

        public async Task ResetTeamsConnectionSettings(bool writeToConfig = false)
        {
            if (writeToConfig)
                await _configBase.RemoveTeams();

            // The running tool is removed even when writeToConfig is false.
            await _collaborationServer.CollaborationTools.RemoveMicrosoftTeams();
        }

        public async Task<TeamsBotRegistrationModel> GetTeamsBotConfig(string hybridDeviceId, int studio)
        {
            var bot = (await _configBase.GetTeamsBotRegistrations()).FirstOrDefault(b => b.HybridDeviceId == hybridDeviceId && b.Studio == studio);
            if (bot == null)
                return null;

            return new TeamsBotRegistrationModel
            {
                Name = bot.Name,
                AppId = bot.AppId,
                TenantId = bot.TenantId,
                AppSecret = Decrypt(bot.AppSecretEnc),
                TeamsUserMail = bot.TeamsUserMail
            };
        }

        public async Task<UpdateMsTeamsBotResult> SetTeamsBotConfig(string hybridDeviceId, int studio, TeamsBotRegistrationModel botConfig, bool writeToConfig = true)
        {
            var bots = (await _configBase.GetTeamsBotRegistrations()).ToList();
            var existing = bots.FirstOrDefault(b => b.HybridDeviceId == hybridDeviceId && b.Studio == studio);
            // Reusing the existing RegistrationId lets AddOrUpdateBotRegistration update the
            // running registration instead of adding a second one. A new bot gets a fresh Guid.
            var bot = new CS_TeamsBot
            {
                HybridDeviceId = hybridDeviceId,
                Studio = studio,
                RegistrationId = existing?.RegistrationId ?? Guid.NewGuid(),
                Name = botConfig.Name,
                AppId = botConfig.AppId,
                TenantId = botConfig.TenantId,
                AppSecretEnc = Encrypt(botConfig.AppSecret),
                TeamsUserMail = botConfig.TeamsUserMail
            };

            // Without a running Teams tool the result stays successful, and only the store is
            // written.
            var result = new UpdateMsTeamsBotResult { Success = true };
            if (_collaborationServer.CollaborationTools.TryGetMicrosoftTeams(out _))
            {
                result = await ApplyTeamsBot(bot);
                // A failed live registration returns before the save, so the store keeps the
                // previous bot.
                if (!result.Success)
                    return result;
            }

            if (writeToConfig)
            {
                // Replaces the bot of this device and studio, keeping one entry per pair.
                if (existing != null)
                    bots.Remove(existing);
                bots.Add(bot);
                await _configBase.SaveTeamsBotRegistrations(bots);
            }

            return result;
        }

        public async Task RemoveTeamsBotConfig(string hybridDeviceId, int studio, bool writeToConfig = false)
        {
            var bots = (await _configBase.GetTeamsBotRegistrations()).ToList();
            var existing = bots.FirstOrDefault(b => b.HybridDeviceId == hybridDeviceId && b.Studio == studio);
            if (existing == null)
                return;

            // The live registration is removed by its RegistrationId whenever Teams runs. The
            // store changes only with writeToConfig.
            if (_collaborationServer.CollaborationTools.TryGetMicrosoftTeams(out var teams))
                await teams.RemoveBotRegistration(existing.RegistrationId);

            if (writeToConfig)
            {
                bots.Remove(existing);
                await _configBase.SaveTeamsBotRegistrations(bots);
            }
        }

        public async Task<TeamsMonitorModel> GetTeamsMonitor()
        {
            var monitor = new TeamsMonitorModel { BotRegistrations = new List<TeamsMonitorBotRegistrationModel>() };
            _collaborationServer.CollaborationTools.TryGetMicrosoftTeams(out var teams);
            // Without a Teams tool the connection reports NOT_CONFIGURED.
            monitor.ConnectionInfo = teams?.GetConfigInfo() ?? new MsTeamsConfigInfo { ConnectState = MsTeamsConnectState.NOT_CONFIGURED };

            foreach (var bot in await _configBase.GetTeamsBotRegistrations())
            {
                var device = await _configBase.GetHybridDeviceSettings(bot.HybridDeviceId);
                var info = teams?.GetBotRegistrationInfo(bot.RegistrationId);
                // A bot counts as valid only when its live registration reports CONNECTED.
                bool isValid = info != null && info.ConnectState == TeamsBotRegistrationConnectState.CONNECTED;
                // When Teams runs but the registration is unknown, info is null and the message
                // reads "Bot registration state: not registered".
                monitor.BotRegistrations.Add(new TeamsMonitorBotRegistrationModel
                {
                    IsValid = isValid,
                    ErrorMessage = isValid ? "" : teams == null ? "Microsoft Teams is not configured." : $"Bot registration state: {info?.ConnectState.ToString() ?? "not registered"}",
                    Name = bot.Name,
                    DeviceName = device?.DeviceName,
                    Studio = bot.Studio,
                    DeviceId = bot.HybridDeviceId,
                    AppId = bot.AppId
                });
            }

            return monitor;
        }

        public async Task<Module.GraphApiInterface.Models.GraphApiAccessTestResult> TestMsTeamsGraphApi(string hybridDeviceId, int studio)
        {
            var bot = (await _configBase.GetTeamsBotRegistrations()).FirstOrDefault(b => b.HybridDeviceId == hybridDeviceId && b.Studio == studio);
            // Fails without calling Graph when either the studio's bot or the Teams tool is
            // missing.
            if (bot == null || !_collaborationServer.CollaborationTools.TryGetMicrosoftTeams(out var teams))
                return new Module.GraphApiInterface.Models.GraphApiAccessTestResult { Success = false, GlobalErrorMessage = "Microsoft Teams or the bot of this studio is not configured." };

            return await teams.TestGraphApiAccess(bot.RegistrationId);
        }

        private async Task ApplyTeamsConnectionSettings(TeamsConnectionSettingsModel settings)
        {
            // Creates the Teams tool on first use and then fetches it, so teams is set for
            // SetConfig.
            if (!_collaborationServer.CollaborationTools.TryGetMicrosoftTeams(out var teams))
            {
                await _collaborationServer.CollaborationTools.CreateMicrosoftTeams(_teamsRoutes);
                _collaborationServer.CollaborationTools.TryGetMicrosoftTeams(out teams);
            }

            // An invalid or empty URL leaves serverUrl null, and that null is passed on to
            // SetConfig.
            Uri.TryCreate(settings.ServerUrl, UriKind.Absolute, out Uri serverUrl);
            await teams.SetConfig(new MsTeamsConfig
            {
                ServerUrl = serverUrl,
                MediaFqdn = settings.MediaFqdn,
                CertificateThumbprint = settings.Certificate,
                InternalMediaPort = settings.InternalMediaPort,
                PublicMediaPort = settings.PublicMediaPort,
                SkipLocalServerUrlReachableTest = settings.SkipLocalServerUrlReachableTest
            });
        }

        private async Task<UpdateMsTeamsBotResult> ApplyTeamsBot(CS_TeamsBot bot)
        {
            var device = await _configBase.GetHybridDeviceSettings(bot.HybridDeviceId);
            // Reports failure when the bot's device is gone, since the registration needs its name
            // and type, or when Teams does not run.
            if (device == null || !_collaborationServer.CollaborationTools.TryGetMicrosoftTeams(out var teams))
                return new UpdateMsTeamsBotResult { Success = false };

            return await teams.AddOrUpdateBotRegistration(new TeamsBotRegistrationSettings
            {
                RegistrationId = bot.RegistrationId,
                Name = bot.Name,
                TeamsUserMail = bot.TeamsUserMail,
                BotSettings = new TeamsBotSettings { AppId = bot.AppId, TenantId = bot.TenantId, AppSecret = Decrypt(bot.AppSecretEnc) },
                DeviceSpec = new HybridStudioInfo { Name = device.DeviceName, Type = (HybridDeviceType)device.DeviceType, Studio = bot.Studio }
            });
        }

        private static IList<CertificateInfoModel> GetAvailableCertificates()
        {
            var certificates = new List<CertificateInfoModel>();
            // Both the machine and the user "My" stores are searched, and certificates without a
            // private key are skipped.
            foreach (var location in new[] { StoreLocation.LocalMachine, StoreLocation.CurrentUser })
            {
                try
                {
                    using var store = new X509Store(StoreName.My, location);
                    store.Open(OpenFlags.ReadOnly);
                    foreach (var cert in store.Certificates.Where(c => c.HasPrivateKey))
                    {
                        // Address is the subject DNS name. CertificateAuthority is the issuer's
                        // simple name, chosen by the true argument. The expiry is formatted
                        // day.month.year.
                        certificates.Add(new CertificateInfoModel
                        {
                            Address = cert.GetNameInfo(X509NameType.DnsName, false),
                            CertificateAuthority = cert.GetNameInfo(X509NameType.SimpleName, true),
                            ExpiryDate = cert.NotAfter.ToString("dd.MM.yyyy"),
                            Thumbprint = cert.Thumbprint
                        });
                    }
                }
                catch (CryptographicException)
                {
                    // A store that does not exist on this machine holds no certificate.
                }
            }
            return certificates;
        }

        #endregion

        #region WebRTC

        public WebRtcSettingsModel GetWebRtcSettings()
        {
            // With no stored settings, an empty record is parsed into a model.
            return ConfigurationSettingsParser.ParseWebRtcSettings(_configBase.GetWebRtcSettings().Result ?? new CS_WebRtcSettings());
        }

        public async Task SetWebRtcSettings(WebRtcSettingsModel settings, bool writeToConfig = false)
        {
            if (writeToConfig)
                await _configBase.SaveWebRtcSettings(ConfigurationSettingsParser.ParseWebRtcSettings(settings));

            var coreSettings = ToCoreWebRtcSettings(settings);
            // Updates the running tool, or creates it when none exists. Unlike Initialize,
            // creation here does not check BaseUrl.
            if (_collaborationServer.CollaborationTools.TryGetWebRtc(out var webRtc))
                webRtc.SetSettings(coreSettings);
            else
                await _collaborationServer.CollaborationTools.CreateWebRtc(coreSettings);
        }

        public HybridClientWebRtcSettings GetHybridClientWebRtcSettings()
        {
            // The live settings are preferred. The stored ones are used only when no WebRTC tool
            // runs.
            WebRtcSettings settings = _collaborationServer.CollaborationTools.TryGetWebRtc(out var webRtc)
                ? webRtc.GetSettings()
                : ToCoreWebRtcSettings(GetWebRtcSettings());

            // A null TURN list from the core settings becomes an empty list.
            return new HybridClientWebRtcSettings
            {
                StunServer = settings.StunServer,
                TurnServers = (settings.TurnServers ?? Enumerable.Empty<WebRtcTurnServerSettings>())
                    .Select(t => new HybridClientTurnServer { Url = t.Url, UserName = t.UserName, Password = t.Password }).ToList(),
                MaxVideoReceiveBitrateInKbits = settings.MaxVideoReceiveBitrateInKbits,
                MaxVideoReceiveResolution = settings.MaxVideoReceiveResolution
            };
        }

        public async Task<IEnumerable<WebRtcEmailTemplate>> GetWebRtcEmailTemplate()
        {
            return (await _configBase.GetWebRtcEmailTemplate()).Select(ToEmailTemplate).ToList();
        }

        public async Task<WebRtcEmailTemplate> GetWebRtcMailTemplate(string hybridDeviceId, int studio)
        {
            var template = await _configBase.GetWebRtcEmailTemplate(hybridDeviceId, studio);
            // Returns null when this studio has no template.
            return template != null ? ToEmailTemplate(template) : null;
        }

        public async Task<WebRtcClientSettingsModel> GetWebRtcClientSettings(string hybridDeviceId, int studio)
        {
            var settings = await _configBase.GetWebRtcClientSettings(hybridDeviceId, studio);
            return settings != null ? ToClientSettingsModel(settings) : null;
        }

        public async Task<IEnumerable<WebRtcClientSettingsModel>> GetWebRtcClientSettings()
        {
            return (await _configBase.GetWebRtcClientSettings()).Select(ToClientSettingsModel).ToList();
        }

        public async Task SetWebRtcClientSettings(string hybridDeviceId, int studio, WebRtcClientSettingsModel settings, IFormFile logo, bool updateLogo, WebRtcEmailTemplate mailTemplate)
        {
            var existing = await _configBase.GetWebRtcClientSettings(hybridDeviceId, studio);
            // The stored logo is kept unless updateLogo is set.
            string logoPath = existing?.LogoPath;
            if (updateLogo)
            {
                // The old file is deleted before the new one is saved. With no upload, SaveLogo
                // returns an empty name and the logo is cleared.
                DeleteLogo(SystemConstants.WebRtcClientLogosFolder, logoPath);
                logoPath = await SaveLogo(SystemConstants.WebRtcClientLogosFolder, hybridDeviceId, studio, logo);
            }

            await _configBase.SaveWebRtcClientSettings(new CS_WebRtcClientSettings
            {
                HybridDeviceId = hybridDeviceId,
                Studio = studio,
                Name = settings.Name,
                WebsiteLink = settings.CustomerWebsiteLink,
                LogoPath = logoPath,
                BackgroundColor = settings.BackgroundColor,
                TextColor = settings.TextColor,
                ShowNoiseSuppression = settings.ShowNoiseSuppression,
                DefaultNoiseSuppressionValue = settings.DefaultNoiseSuppressionValue,
                ShowAgc = settings.ShowAgc,
                DefaultAgcValue = settings.DefaultAgcValue,
                SendLogoOnMissingVideo = settings.SendLogoOnMissingVideo
            });

            // A null template leaves the stored template untouched.
            if (mailTemplate != null)
            {
                await _configBase.SaveWebRtcEmailTemplate(new CS_WebRtcEmailTemplate
                {
                    HybridDeviceId = hybridDeviceId,
                    Studio = studio,
                    SubjectTemplate = mailTemplate.SubjectTemplate,
                    BodyTemplate = mailTemplate.BodyTemplate,
                    UseInvitationManagerDefault = mailTemplate.UseInvitationManagerDefault
                });
            }
        }

        public async Task RemoveWebRtcClientSettings(string hybridDeviceId, int studio, bool removeLogo = true)
        {
            var existing = await _configBase.GetWebRtcClientSettings(hybridDeviceId, studio);
            // The stored logo file is deleted before its record, since the record holds the file
            // name.
            if (removeLogo)
                DeleteLogo(SystemConstants.WebRtcClientLogosFolder, existing?.LogoPath);

            await _configBase.RemoveWebRtcClientSettings(hybridDeviceId, studio);
            // Client settings and mail template are removed together.
            await _configBase.RemoveWebRtcEmailTemplate(hybridDeviceId, studio);
        }

        public async Task<IEnumerable<WebRtcSessionInfoWithLink>> GetWebRtcSessions(string hybridDeviceId, int studio)
        {
            var connectionString = await GetHybridDbConnectionString(hybridDeviceId, studio);
            // Without a database connection or a running WebRTC tool, the result is an empty list.
            if (connectionString == null || !_collaborationServer.CollaborationTools.TryGetWebRtc(out var webRtc))
                return Enumerable.Empty<WebRtcSessionInfoWithLink>();

            string baseUrl = GetWebRtcSettings().BaseUrl;
            var deviceName = await GetDeviceName(hybridDeviceId);
            // Keeps sessions with no device and those of this device name and studio. Each session
            // gets a guest link.
            return (await webRtc.GetSessionInfos(connectionString))
                .Where(s => s.Device == null || (s.Device.Name == deviceName && s.Device.Studio == studio))
                .Select(s => new WebRtcSessionInfoWithLink
                {
                    Id = s.Id,
                    Label = s.Label,
                    Device = s.Device,
                    StartUtc = s.StartUtc,
                    ExpirationUtc = s.ExpirationUtc,
                    CreatedLtc = s.CreatedLtc,
                    Description = s.Description,
                    FullName = s.FullName,
                    FirstName = s.FirstName,
                    LastName = s.LastName,
                    Email = s.Email,
                    City = s.City,
                    AccountIndices = s.AccountIndices,
                    VideoSupport = s.VideoSupport,
                    DualChannelAudio = s.DualChannelAudio,
                    AllowMultipleConnections = s.AllowMultipleConnections,
                    Talkback = s.Talkback,
                    Link = BuildWebRtcSessionLink(baseUrl, s.Id, hybridDeviceId, studio)
                }).ToList();
        }

        public async Task<WebRtcSessionModel> GetWebRtcSessionInfo(string webRtcLinkId, string hybridDeviceId, int studio)
        {
            var connectionString = await GetHybridDbConnectionString(hybridDeviceId, studio);
            if (connectionString == null || !_collaborationServer.CollaborationTools.TryGetWebRtc(out var webRtc))
                return null;

            var session = await webRtc.GetSessionInfo(webRtcLinkId, connectionString);
            if (session == null)
                return null;

            // Studio falls back to the requested studio when the session has no device.
            // Dual-channel audio counts as active whenever its object is present. The talkback
            // channel is 0 when no talkback is set.
            return new WebRtcSessionModel
            {
                Id = session.Id,
                Label = session.Label,
                Description = session.Description,
                StartUtc = session.StartUtc,
                ExpirationUtc = session.ExpirationUtc,
                DeviceName = session.Device?.Name,
                Studio = session.Device?.Studio ?? studio,
                FullName = session.FullName,
                FirstName = session.FirstName,
                LastName = session.LastName,
                Email = session.Email,
                VideoSupport = session.VideoSupport,
                ActivateDualChannelAudio = session.DualChannelAudio != null,
                DualChannelAudioChannel1Label = session.DualChannelAudio?.Channel1Label,
                DualChannelAudioChannel2Label = session.DualChannelAudio?.Channel2Label,
                AllowMultipleConnections = session.AllowMultipleConnections,
                TalkbackChannel = session.Talkback?.TalkbackChannel ?? 0,
                TalkbackLabel = session.Talkback?.Label,
                AccountIndices = session.AccountIndices
            };
        }

        public string BuildWebRtcSessionLink(string baseUrl, string webRtcLinkId, string hybridDeviceId, int studio)
        {
            // Trims trailing slashes so exactly one slash comes before webrtc. For example, base
            // "X/" gives "X/webrtc?id=" followed by the escaped encrypted id. A null base yields a
            // relative link.
            return (baseUrl ?? "").TrimEnd('/') + "/webrtc?id=" + Uri.EscapeDataString(_linkEncryptionService.EncryptLinkId(webRtcLinkId, hybridDeviceId, studio));
        }

        public async Task<SendEmailResult> SendWebRtcInvitation(string webRtcLinkId, string hybridDeviceId, int studio)
        {
            // Checks run in order: a running WebRTC tool, the session, its e-mail address and then
            // a sender. The first missing item gives its own error message.
            if (!_collaborationServer.CollaborationTools.TryGetWebRtc(out var webRtc))
                return new SendEmailResult { Success = false, ErrorMessage = "WebRTC is not configured." };

            var session = await GetWebRtcSessionInfo(webRtcLinkId, hybridDeviceId, studio);
            if (session == null)
                return new SendEmailResult { Success = false, ErrorMessage = "WebRTC link not found." };
            if (string.IsNullOrEmpty(session.Email))
                return new SendEmailResult { Success = false, ErrorMessage = "The WebRTC link has no e-mail address." };

            var senderConfig = await _configBase.GetEmailSenderConfig(hybridDeviceId, studio);
            if (senderConfig == null)
                return new SendEmailResult { Success = false, ErrorMessage = "No e-mail sender is configured for this studio." };

            string baseUrl = GetWebRtcSettings().BaseUrl;
            // The same escaped id as in the guest link, used again here for the ICS link.
            string encryptedId = Uri.EscapeDataString(_linkEncryptionService.EncryptLinkId(webRtcLinkId, hybridDeviceId, studio));
            string link = BuildWebRtcSessionLink(baseUrl, webRtcLinkId, hybridDeviceId, studio);
            var invitationInfo = new WebRtcInvitationInfo
            {
                TargetMail = session.Email,
                Link = link,
                Label = session.Label,
                FirstName = session.FirstName,
                LastName = session.LastName
            };

            var template = await _configBase.GetWebRtcEmailTemplate(hybridDeviceId, studio);
            // The stored record goes through ToEmailSenderModel first, which decrypts the
            // password.
            var emailSenderConfig = ToEmailSenderConfig(ToEmailSenderModel(senderConfig));
            // The invitation manager mail is tried when no template exists or the template asks
            // for it. A null result from TryBuild falls through to the template path below.
            if (template == null || template.UseInvitationManagerDefault)
            {
                // The studio name comes from the WebRTC client settings, and it is null when none
                // are stored.
                var studioName = (await _configBase.GetWebRtcClientSettings(hybridDeviceId, studio))?.Name;
                var email = InvitationManagerEmailBuilder.TryBuild(_configuration[WebRtcInvitationManagerDataFilePathSetting], hybridDeviceId, studio,
                    new InvitationManagerEmailBuilder.InvitationData
                    {
                        Id = webRtcLinkId,
                        Name = session.FullName,
                        Label = session.Label,
                        Description = session.Description,
                        Link = link,
                        IcsLink = (baseUrl ?? "").TrimEnd('/') + "/webrtc/ics?id=" + encryptedId,
                        DeviceName = session.DeviceName,
                        StudioName = studioName,
                        StartUtc = session.StartUtc,
                        ExpirationUtc = session.ExpirationUtc
                    }, _logger);
                if (email != null)
                {
                    // Sends the prepared subject and HTML together with the QR content id, the
                    // signature logo and the ICS bytes built by TryBuild.
                    return await webRtc.InvitationSender.SendPreparedInvitation(emailSenderConfig, email.Subject, email.BodyHtml, email.QrContentId, invitationInfo,
                        email.SigLogoBytes, email.SigLogoContentId, email.SigLogoContentType, email.IcsBytes);
                }
            }

            // This is reached when the invitation manager path was skipped or gave no mail. For
            // example, a template with the default flag set and an empty body, combined with a
            // TryBuild null, ends with this error.
            if (template == null || string.IsNullOrEmpty(template.BodyTemplate))
                return new SendEmailResult { Success = false, ErrorMessage = "No e-mail template is configured for this studio." };

            // The stored subject and body templates are handed to SendInvitation together with the
            // session data.
            return await webRtc.InvitationSender.SendInvitation(emailSenderConfig,
                new WebRtcInvitationTemplate { SubjectTemplate = template.SubjectTemplate, BodyTemplate = template.BodyTemplate }, invitationInfo);
        }

        private static WebRtcSettings ToCoreWebRtcSettings(WebRtcSettingsModel settings)
        {
            // TURN entries without a URL are dropped. The RTP range flag and ports are passed on
            // unchanged.
            return new WebRtcSettings
            {
                PublicUrl = settings.BaseUrl,
                StunServer = settings.StunUrl,
                TurnServers = (settings.TurnServers ?? new WebRtcTurnServerModel[0])
                    .Where(t => !string.IsNullOrEmpty(t?.Url))
                    .Select(t => new WebRtcTurnServerSettings { Url = t.Url, UserName = t.Username, Password = t.Password }).ToList(),
                RtpPortSettings = new WebRtcRtpPortSettings { UseSpecificPortRange = settings.UseRtpPortRange, MinPort = settings.RtpStartPort, MaxPort = settings.RtpEndPort },
                MaxVideoReceiveBitrateInKbits = settings.MaxVideoReceiveBitrateInKibts,
                MaxVideoReceiveResolution = settings.MaxVideoReceiveResolution
            };
        }

        private static WebRtcSettings ToCoreWebRtcSettings(WhatsAppConnectionSettingsModel settings)
        {
            // WhatsApp has no bitrate or resolution settings, so those take the values of a fresh
            // WebRtcSettingsModel.
            return ToCoreWebRtcSettings(new WebRtcSettingsModel
            {
                BaseUrl = settings.PublicServerUrl,
                StunUrl = settings.StunUrl,
                TurnServers = settings.TurnServers,
                UseRtpPortRange = settings.UseRtpPortRange,
                RtpStartPort = settings.RtpStartPort,
                RtpEndPort = settings.RtpEndPort
            });
        }

        private static WebRtcClientSettingsModel ToClientSettingsModel(CS_WebRtcClientSettings settings)
        {
            // Unlike the NDI model, LogoFileName carries the folder prefix, so "a_1.png" becomes
            // the folder followed by "/a_1.png". An empty or null path passes through unchanged,
            // and the WebRTC page then reads that as no logo.
            return new WebRtcClientSettingsModel
            {
                Name = settings.Name,
                CustomerWebsiteLink = settings.WebsiteLink,
                // Readers take the logo from wwwroot: the guest page by a relative URL, the call handler by path.
                LogoFileName = string.IsNullOrEmpty(settings.LogoPath) ? settings.LogoPath : SystemConstants.WebRtcClientLogosFolder + "/" + settings.LogoPath,
                BackgroundColor = settings.BackgroundColor,
                TextColor = settings.TextColor,
                ShowNoiseSuppression = settings.ShowNoiseSuppression,
                DefaultNoiseSuppressionValue = settings.DefaultNoiseSuppressionValue,
                ShowAgc = settings.ShowAgc,
                DefaultAgcValue = settings.DefaultAgcValue,
                SendLogoOnMissingVideo = settings.SendLogoOnMissingVideo
            };
        }

        private static WebRtcEmailTemplate ToEmailTemplate(CS_WebRtcEmailTemplate template)
        {
            return new WebRtcEmailTemplate
            {
                SubjectTemplate = template.SubjectTemplate,
                BodyTemplate = template.BodyTemplate,
                UseInvitationManagerDefault = template.UseInvitationManagerDefault
            };
        }

        #endregion

        #region WhatsApp

        public async Task<WhatsAppConnectionSettingsModel> GetWhatsAppConnectionSettings()
        {
            var stored = await _configBase.GetWhatsAppConnectionSettings();
            // Returns null when nothing is stored, rather than an empty model.
            return stored != null ? ConfigurationSettingsParser.ParseWhatsAppConnectionSettings(stored) : null;
        }

        public async Task SetWhatsAppConnectionSettings(WhatsAppConnectionSettingsModel settings)
        {
            // Starts from the stored values, or from an empty record, so fields the caller leaves
            // null keep what is stored.
            var stored = await _configBase.GetWhatsAppConnectionSettings() ?? new CS_WhatsAppConnectionSettings();
            var merged = ConfigurationSettingsParser.ParseWhatsAppConnectionSettings(stored);
            merged.PublicServerUrl = settings.PublicServerUrl ?? merged.PublicServerUrl;
            merged.StunUrl = settings.StunUrl ?? merged.StunUrl;
            merged.TurnServers = settings.TurnServers ?? merged.TurnServers;
            // The port range fields are always overwritten, because a bool or int input cannot be
            // null.
            merged.UseRtpPortRange = settings.UseRtpPortRange;
            merged.RtpStartPort = settings.RtpStartPort;
            merged.RtpEndPort = settings.RtpEndPort;
            // Blank webhook credentials in the input keep the stored ones, so a form that leaves
            // the password empty does not erase it.
            if (!string.IsNullOrEmpty(settings.WebhookUsername))
                merged.WebhookUsername = settings.WebhookUsername;
            if (!string.IsNullOrEmpty(settings.WebhookPassword))
                merged.WebhookPassword = settings.WebhookPassword;

            await _configBase.SaveWhatsAppConnectionSettings(ConfigurationSettingsParser.ParseWhatsAppConnectionSettings(merged));

            var coreSettings = ToCoreWebRtcSettings(merged);
            // Updates the running tool, or creates it only when a public URL is known.
            if (_collaborationServer.CollaborationTools.TryGetWhatsApp(out var whatsApp))
                whatsApp.SetWebRtcSettings(coreSettings);
            else if (!string.IsNullOrEmpty(merged.PublicServerUrl))
                await _collaborationServer.CollaborationTools.CreateWhatsApp(coreSettings);
        }

        public async Task<(string username, string password)> GetWhatsAppWebhookCredentials()
        {
            var stored = await _configBase.GetWhatsAppConnectionSettings() ?? new CS_WhatsAppConnectionSettings();
            if (string.IsNullOrEmpty(stored.WebhookUsername) || string.IsNullOrEmpty(stored.WebhookPassword))
            {
                // Missing credentials are generated once and saved, so later calls return the same
                // pair. The username is "webhook" followed by 8 lowercase hex characters.
                stored.WebhookUsername = string.IsNullOrEmpty(stored.WebhookUsername) ? "webhook" + RandomNumberGenerator.GetHexString(8, true) : stored.WebhookUsername;
                // The password is 32 hex characters; a value already stored is kept.
                stored.WebhookPassword = string.IsNullOrEmpty(stored.WebhookPassword) ? RandomNumberGenerator.GetHexString(32) : stored.WebhookPassword;
                await _configBase.SaveWhatsAppConnectionSettings(stored);
            }
            return (stored.WebhookUsername, stored.WebhookPassword);
        }

        public async Task<WhatsAppSettingsModel> GetWhatsAppSettings(string hybridDeviceId, int studio, bool includeInactive = false)
        {
            var stored = await _configBase.GetWhatsAppSettings(hybridDeviceId, studio);
            // Inactive settings are hidden unless includeInactive is set.
            if (stored == null || (!stored.IsActive && !includeInactive))
                return null;
            return await ToWhatsAppSettingsModel(stored);
        }

        public async Task SetWhatsAppSettings(string deviceId, int studio, WhatsAppSettingsModel config)
        {
            await _configBase.SaveWhatsAppSettings(new CS_WhatsAppSettings
            {
                HybridDeviceId = deviceId,
                Studio = studio,
                CountryCode = config.CountryCode,
                WhatsAppNumber = config.WhatsAppNumber,
                CountryName = config.CountryName,
                ApiKey = config.ApiKey,
                IsActive = config.IsActive,
                CallingEnabled = config.CallingEnabled,
                CallPermissionTemplateName = config.CallPermissionTemplateName,
                CallPermissionTemplateLanguage = config.CallPermissionTemplateLanguage
            });
        }

        public async Task RemoveWhatsAppSettings(string deviceId, int studio)
        {
            await _configBase.RemoveWhatsAppSettings(deviceId, studio);
        }

        public async Task<List<WhatsAppSettingsModel>> GetAllWhatsAppSettingsByPhoneAsync(string phoneNumber)
        {
            string wanted = NormalizePhone(phoneNumber);
            var result = new List<WhatsAppSettingsModel>();
            foreach (var stored in await _configBase.GetAllWhatsAppSettingsByPhoneAsync())
            {
                // Only active entries match, and both sides are normalized. For example, "+12
                // 345-67" and "1234567" are equal.
                if (stored.IsActive && NormalizePhone(stored.WhatsAppNumber) == wanted)
                    result.Add(await ToWhatsAppSettingsModel(stored));
            }
            return result;
        }

        public async Task<List<WhatsAppSettingsModel>> GetAllWhatsAppSettingsAsync()
        {
            var result = new List<WhatsAppSettingsModel>();
            foreach (var stored in await _configBase.GetAllWhatsAppSettingsByPhoneAsync())
            {
                // Only active entries with a number are returned.
                if (stored.IsActive && !string.IsNullOrEmpty(stored.WhatsAppNumber))
                    result.Add(await ToWhatsAppSettingsModel(stored));
            }
            return result;
        }

        public async Task<string> GetWhatsAppApiKey(string deviceName, int studio)
        {
            var deviceId = await GetHybridDeviceIdFromDeviceName(deviceName);
            // Returns an empty string when no active settings are found for the named device and
            // studio.
            return (await GetWhatsAppSettings(deviceId, studio))?.ApiKey ?? "";
        }

        public async Task<bool> SetWhatsAppActiveAsync(string deviceId, int studio, bool active)
        {
            var stored = await _configBase.GetWhatsAppSettings(deviceId, studio);
            if (stored == null)
                return false;

            // Only the active flag changes; the record is saved back whole.
            stored.IsActive = active;
            await _configBase.SaveWhatsAppSettings(stored);
            return true;
        }

        public async Task<WhatsAppSettingsModel?> GetOtherActiveWhatsAppStudioAsync(string deviceId, int studio, string phoneNumber)
        {
            string wanted = NormalizePhone(phoneNumber);
            // Finds another active studio using the same number, skipping the given device and
            // studio pair.
            var other = (await _configBase.GetAllWhatsAppSettingsByPhoneAsync())
                .FirstOrDefault(s => s.IsActive && NormalizePhone(s.WhatsAppNumber) == wanted && !(s.HybridDeviceId == deviceId && s.Studio == studio));
            return other != null ? await ToWhatsAppSettingsModel(other) : null;
        }

        private async Task<WhatsAppSettingsModel> ToWhatsAppSettingsModel(CS_WhatsAppSettings stored)
        {
            return new WhatsAppSettingsModel
            {
                CountryCode = stored.CountryCode,
                WhatsAppNumber = stored.WhatsAppNumber,
                CountryName = stored.CountryName,
                ApiKey = stored.ApiKey,
                DeviceId = stored.HybridDeviceId,
                Studio = stored.Studio,
                DeviceName = await GetDeviceName(stored.HybridDeviceId),
                IsActive = stored.IsActive,
                CallingEnabled = stored.CallingEnabled,
                CallPermissionTemplateName = stored.CallPermissionTemplateName,
                CallPermissionTemplateLanguage = stored.CallPermissionTemplateLanguage
            };
        }

        private static string NormalizePhone(string phone)
        {
            // Strips plus signs, spaces and hyphens. A null number stays null.
            return phone?.Replace("+", "").Replace(" ", "").Replace("-", "").Trim();
        }

        #endregion

        #region Hybrid database and zones

        public async Task SetHybridDatabaseConnection(HybridDatabaseConnectionInfoModel dbConnectionInfo)
        {
            var deviceId = await GetHybridDeviceIdFromDeviceName(dbConnectionInfo.DeviceName);
            // The incoming model names the device. An unknown name is logged and dropped rather
            // than stored under a null id.
            if (deviceId == null)
            {
                _logger.Warning("Hybrid database connection of unknown device {DeviceName} ignored.", dbConnectionInfo.DeviceName);
                return;
            }

            // The SQL password is encrypted before it is stored.
            await _configBase.SaveHybridDatabaseConnection(new CS_HybridDatabaseConnection
            {
                HybridDeviceId = deviceId,
                Studio = dbConnectionInfo.Studio,
                SqlServer = dbConnectionInfo.SqlServer,
                SqlDatabase = dbConnectionInfo.SqlDatabase,
                SqlUser = dbConnectionInfo.SqlUser,
                SqlPasswordEnc = Encrypt(dbConnectionInfo.SqlPassword)
            });
        }

        public async Task<HybridDatabaseConnectionInfoModel> GetHybridDatabaseConnection(string hybridDeviceId, int studio)
        {
            var stored = await _configBase.GetHybridDatabaseConnection(hybridDeviceId, studio);
            if (stored == null)
                return null;

            return new HybridDatabaseConnectionInfoModel
            {
                DeviceName = await GetDeviceName(hybridDeviceId),
                Studio = stored.Studio,
                SqlServer = stored.SqlServer,
                SqlDatabase = stored.SqlDatabase,
                SqlUser = stored.SqlUser,
                SqlPassword = Decrypt(stored.SqlPasswordEnc)
            };
        }

        public async Task<CheckDbConnectionResult> CheckHybridDatabaseConnection(string hybridDeviceId, int studio)
        {
            var connectionString = await GetHybridDbConnectionString(hybridDeviceId, studio);
            if (connectionString == null)
                return new CheckDbConnectionResult { Success = false, ErrorMessage = "No database connection is configured." };

            return await _collaborationServer.CollaborationTools.CheckHybridDbConnection(connectionString);
        }

        public async Task SetHybridZoneConfiguration(HybridZoneConfigurationInfoModel zoneConfigInfo)
        {
            var deviceId = await GetHybridDeviceIdFromDeviceName(zoneConfigInfo.DeviceName);
            if (deviceId == null)
            {
                _logger.Warning("Zone configuration of unknown device {DeviceName} ignored.", zoneConfigInfo.DeviceName);
                return;
            }

            // The update time defaults to the current UTC time when the model has none. Null
            // studio or caller-line lists stay null.
            await _configBase.SaveHybridZoneConfiguration(new CS_HybridZoneConfiguration
            {
                HybridDeviceId = deviceId,
                SchemaVersion = zoneConfigInfo.SchemaVersion,
                SourceVersion = zoneConfigInfo.SourceVersion,
                UpdatedUtc = zoneConfigInfo.TimestampUtc ?? DateTime.UtcNow,
                ZoneId = zoneConfigInfo.ZoneId,
                ZoneName = zoneConfigInfo.ZoneName,
                Studios = zoneConfigInfo.Studios?.Select(s => new CS_HybridStudioConfiguration
                {
                    Studio = s.Studio,
                    Name = s.Name,
                    CallerLines = s.CallerLines?.Select(ToCallerLine).ToArray()
                }).ToArray(),
                UnassignedCallerLines = zoneConfigInfo.UnassignedCallerLines?.Select(ToCallerLine).ToArray()
            });
        }

        public async Task<List<HybridZoneConfigurationInfoModel>> GetHybridZoneConfigurations(string hybridDeviceId)
        {
            var deviceName = await GetDeviceName(hybridDeviceId);
            // Zones are read by device id alone, and every zone gets the same device name.
            return (await _configBase.GetHybridZoneConfigurations(hybridDeviceId)).Select(z => new HybridZoneConfigurationInfoModel
            {
                SchemaVersion = z.SchemaVersion,
                DeviceName = deviceName,
                SourceVersion = z.SourceVersion,
                TimestampUtc = z.UpdatedUtc,
                ZoneId = z.ZoneId,
                ZoneName = z.ZoneName,
                Studios = z.Studios?.Select(s => new HybridStudioConfigurationInfoModel
                {
                    Studio = s.Studio,
                    Name = s.Name,
                    CallerLines = s.CallerLines?.Select(ToCallerLineModel).ToList()
                }).ToList(),
                UnassignedCallerLines = z.UnassignedCallerLines?.Select(ToCallerLineModel).ToList()
            }).ToList();
        }

        private async Task<string> GetHybridDbConnectionString(string hybridDeviceId, int studio)
        {
            var connection = await GetHybridDatabaseConnection(hybridDeviceId, studio);
            // No record or an empty server name gives null. Callers read that as no database.
            if (connection == null || string.IsNullOrEmpty(connection.SqlServer))
                return null;
            // For example, server "db1", database "hyb", user "u" and password "p" give
            // "Server=db1;Database=hyb;User Id=u;Password=p;".
            return $"Server={connection.SqlServer};Database={connection.SqlDatabase};User Id={connection.SqlUser};Password={connection.SqlPassword};";
        }

        private static CS_HybridCallerLine ToCallerLine(HybridCallerLineInfoModel line)
        {
            return new CS_HybridCallerLine { Line = line.Line, Label = line.Label, Teams = line.Teams, WebRtc = line.WebRtc, WhatsApp = line.WhatsApp, Video = line.Video };
        }

        private static HybridCallerLineInfoModel ToCallerLineModel(CS_HybridCallerLine line)
        {
            return new HybridCallerLineInfoModel { Line = line.Line, Label = line.Label, Teams = line.Teams, WebRtc = line.WebRtc, WhatsApp = line.WhatsApp, Video = line.Video };
        }

        #endregion

        #region E-mail sender

        public async Task SetEmailSenderConfig(string hybridDeviceId, int studio, EmailSenderConfigModel senderConfig)
        {
            await _configBase.SaveEmailSenderConfig(new CS_EmailSenderConfig
            {
                HybridDeviceId = hybridDeviceId,
                Studio = studio,
                EmailDisplayName = senderConfig.EmailDisplayName,
                EmailAddress = senderConfig.EmailAddress,
                EmailPasswordEnc = Encrypt(senderConfig.EmailPassword),
                SmtpServer = senderConfig.SmtpServerAddress,
                SmtpServerPort = senderConfig.SmtpServerPort,
                UseSslTlsEncryption = senderConfig.UseSslTlsEncryption,
                UseAuthentication = senderConfig.UseAuthentication,
                CheckCertificateRevocation = senderConfig.CheckCertificateRevocation,
                GraphApiClientId = senderConfig.GraphApiClientId,
                GraphApiTenantId = senderConfig.GraphApiTenantId,
                GraphApiAppSecret = senderConfig.GraphApiAppSecret,
                SendMethod = senderConfig.SendMethod,
                ExpirationDate = senderConfig.ExpirationDate
            });
        }

        public async Task<EmailSenderConfigModel> GetEmailSenderConfig(string hybridDeviceId, int studio)
        {
            var stored = await _configBase.GetEmailSenderConfig(hybridDeviceId, studio);
            return stored != null ? ToEmailSenderModel(stored) : null;
        }

        public async Task RemoveEmailSenderConfig(string hybridDeviceId, int studio)
        {
            await _configBase.RemoveEmailSenderConfig(hybridDeviceId, studio);
        }

        public async Task<SendEmailResult> SendTestEmail(TestEmailSettingsModel config)
        {
            var senderConfig = new EmailSenderConfig
            {
                SmtpServerAddress = config.SmtpServerAddress,
                SmtpServerPort = config.SmtpServerPort,
                SenderDisplayName = config.EmailDisplayName,
                SenderMail = config.EmailAddress,
                SenderPassword = config.EmailPassword,
                CheckCertificateRevocation = config.CheckCertificateRevocation,
                UseSslTlsEncryption = config.UseSslTlsEncryption,
                UseAuthentication = config.UseAuthentication,
                GraphApiClientId = config.GraphApiClientId,
                GraphApiTenantId = config.GraphApiTenantId,
                GraphApiAppSecret = config.GraphApiAppSecret,
                SendMethod = config.SendMethod,
                ExpirationDate = config.ExpirationDate
            };
            // GraphApi selects the Graph sender, and any other method selects the SMTP sender.
            IEmailSender sender = senderConfig.SendMethod == EmailSendMethod.GraphApi
                ? new GraphApiEmailSender(senderConfig, _logger)
                : new EmailSender(senderConfig, _logger);

            // A plain-text message to the target address tests the settings without saving them.
            return await sender.Send(new SendEmailOptions
            {
                TargetMail = config.TargetEmail,
                Subject = $"{SystemConstants.ProductName} test e-mail",
                BodyFormat = MimeKit.Text.TextFormat.Plain,
                BodyText = $"This is a test e-mail sent by {SystemConstants.ProductName}."
            });
        }

        private EmailSenderConfigModel ToEmailSenderModel(CS_EmailSenderConfig stored)
        {
            return new EmailSenderConfigModel
            {
                EmailDisplayName = stored.EmailDisplayName,
                EmailAddress = stored.EmailAddress,
                EmailPassword = Decrypt(stored.EmailPasswordEnc),
                SmtpServerAddress = stored.SmtpServer,
                SmtpServerPort = stored.SmtpServerPort,
                UseSslTlsEncryption = stored.UseSslTlsEncryption,
                UseAuthentication = stored.UseAuthentication,
                CheckCertificateRevocation = stored.CheckCertificateRevocation,
                GraphApiClientId = stored.GraphApiClientId,
                GraphApiTenantId = stored.GraphApiTenantId,
                GraphApiAppSecret = stored.GraphApiAppSecret,
                SendMethod = stored.SendMethod,
                ExpirationDate = stored.ExpirationDate
            };
        }

        private static EmailSenderConfig ToEmailSenderConfig(EmailSenderConfigModel model)
        {
            return new EmailSenderConfig
            {
                SmtpServerAddress = model.SmtpServerAddress,
                SmtpServerPort = model.SmtpServerPort,
                SenderDisplayName = model.EmailDisplayName,
                SenderMail = model.EmailAddress,
                SenderPassword = model.EmailPassword,
                CheckCertificateRevocation = model.CheckCertificateRevocation,
                UseSslTlsEncryption = model.UseSslTlsEncryption,
                UseAuthentication = model.UseAuthentication,
                GraphApiClientId = model.GraphApiClientId,
                GraphApiTenantId = model.GraphApiTenantId,
                GraphApiAppSecret = model.GraphApiAppSecret,
                SendMethod = model.SendMethod,
                ExpirationDate = model.ExpirationDate
            };
        }

        #endregion

        #region Azure AD

        public AzureAdAuthSettings GetAzureAdAuthSettings()
        {
            // Read from IConfiguration, so a change written by SetAzureAdAuthSettings appears here
            // only once the configuration reflects the file.
            var section = _configuration.GetSection("AzureAd");
            return new AzureAdAuthSettings
            {
                Instance = section["Instance"],
                TenantId = section["TenantId"],
                ClientId = section["ClientId"],
                CallbackPath = section["CallbackPath"]
            };
        }

        /// <summary>
        /// Writes the AzureAd section of appsettings.json; the sign-in handler takes it on the next start.
        /// </summary>
        public bool SetAzureAdAuthSettings(AzureAdAuthSettings authSettings)
        {
            try
            {
                string path = Path.Combine(_environment.ContentRootPath, "appsettings.json");
                // Other sections of appsettings.json are kept; a missing file starts as an empty
                // object.
                JObject appSettings = File.Exists(path) ? JObject.Parse(File.ReadAllText(path)) : new JObject();
                appSettings["AzureAd"] = JObject.FromObject(authSettings);
                // The whole file is rewritten. JObject.ToString writes indented JSON.
                File.WriteAllText(path, appSettings.ToString());
                return true;
            }
            catch (Exception ex)
            {
                _logger.Warning(ex, "Failed to save the Azure AD settings.");
                // Any failure to read, parse or write is logged and reported as false.
                return false;
            }
        }

        #endregion

        #region NDI

        public async Task SetNdiSettings(string hybridDeviceId, int studio, NdiSettingsModel settings, IFormFile logo, bool updateLogo)
        {
            var existing = await _configBase.GetNdiSettings(hybridDeviceId, studio);
            // The stored logo is kept unless updateLogo is set, as on the WebRTC page.
            string logoPath = existing?.LogoPath;
            if (updateLogo)
            {
                DeleteLogo(SystemConstants.NdiLogosFolder, logoPath);
                logoPath = await SaveLogo(SystemConstants.NdiLogosFolder, hybridDeviceId, studio, logo);
            }

            var stored = new CS_NdiSettings
            {
                HybridDeviceId = hybridDeviceId,
                Studio = studio,
                SenderName = settings.SenderName,
                LogoPath = logoPath,
                UseMultiLineSender = settings.UseMultiLineSender,
                NdiSourceName = settings.NdiSourceName,
                NdiSourceUrl = settings.NdiSourceUrl,
                SenderTextFilesBasePath = settings.SenderTextFilesBasePath
            };
            // The record is saved before the running sender is updated.
            await _configBase.SaveNdiSettings(stored);

            var deviceName = await GetDeviceName(hybridDeviceId);
            // The running NDI sender is updated only while the device exists.
            if (deviceName != null)
                _collaborationServer.CollaborationTools.SetNdiSenderConfig(ToNdiConfig(deviceName, stored));
        }

        public async Task<NdiSettingsModel> GetNdiSettings(string hybridDeviceId, int studio)
        {
            var stored = await _configBase.GetNdiSettings(hybridDeviceId, studio);
            if (stored == null)
                return null;

            return new NdiSettingsModel
            {
                SenderName = stored.SenderName,
                LogoFileName = stored.LogoPath,
                UseMultiLineSender = stored.UseMultiLineSender,
                NdiSourceName = stored.NdiSourceName,
                NdiSourceUrl = stored.NdiSourceUrl,
                SenderTextFilesBasePath = stored.SenderTextFilesBasePath
            };
        }

        public async Task RemoveNdiSettings(string hybridDeviceId, int studio, bool removeLogo = true, bool resetNdiSender = true)
        {
            var existing = await _configBase.GetNdiSettings(hybridDeviceId, studio);
            if (removeLogo)
                DeleteLogo(SystemConstants.NdiLogosFolder, existing?.LogoPath);

            await _configBase.RemoveNdiSettings(hybridDeviceId, studio);

            var deviceName = await GetDeviceName(hybridDeviceId);
            // The sender reset needs the device name, so it is skipped for an unknown device or
            // when resetNdiSender is false.
            if (resetNdiSender && deviceName != null)
                _collaborationServer.CollaborationTools.ResetNdiSenderConfig(deviceName, studio);
        }

        public IEnumerable<Module.Ndi.Models.NdiSourceInfo> GetAvailableNdiSources()
        {
            return _collaborationServer.CollaborationTools.GetAvailableNdiSources();
        }

        private NdiConfig ToNdiConfig(string deviceName, CS_NdiSettings settings)
        {
            // The logo becomes a full path under the web root, or null when there is none.
            return new NdiConfig
            {
                DeviceName = deviceName,
                Studio = settings.Studio,
                SenderName = settings.SenderName,
                LogoFilePath = string.IsNullOrEmpty(settings.LogoPath) ? null : Path.Combine(WebRootPath, SystemConstants.NdiLogosFolder, settings.LogoPath),
                UseMultiLineSender = settings.UseMultiLineSender,
                NdiSourceName = settings.NdiSourceName,
                NdiSourceUrl = settings.NdiSourceUrl,
                SenderTextFilesBasePath = settings.SenderTextFilesBasePath
            };
        }

        #endregion

        #region Logo files

        /// <summary>
        /// Falls back to wwwroot under the content root when no web root is set.
        /// </summary>
        private string WebRootPath => _environment.WebRootPath ?? Path.Combine(_environment.ContentRootPath, "wwwroot");

        /// <summary>
        /// Stores an uploaded logo as "{deviceId}_{studio}{extension}" in the folder under wwwroot and
        /// returns that file name; no upload gives an empty name.
        /// </summary>
        private async Task<string> SaveLogo(string folder, string hybridDeviceId, int studio, IFormFile logo)
        {
            // No upload, or an empty one, returns an empty name and writes no file.
            if (logo == null || logo.Length == 0)
                return "";

            string directory = Path.Combine(WebRootPath, folder);
            Directory.CreateDirectory(directory);
            // For device "abc", studio 2 and an upload named "logo.png", the name is "abc_2.png".
            // FileMode.Create overwrites an earlier upload of the same name.
            string fileName = $"{hybridDeviceId}_{studio}{Path.GetExtension(logo.FileName)}";
            using (var stream = new FileStream(Path.Combine(directory, fileName), FileMode.Create))
            {
                await logo.CopyToAsync(stream);
            }
            return fileName;
        }

        private void DeleteLogo(string folder, string fileName)
        {
            if (string.IsNullOrEmpty(fileName))
                return;

            // Path.GetFileName drops any folder part, so a prefixed name such as
            // "folder/abc_2.png" still deletes "abc_2.png" in the given folder.
            string path = Path.Combine(WebRootPath, folder, Path.GetFileName(fileName));
            if (File.Exists(path))
                File.Delete(path);
        }

        private void DeleteFolderFiles(string folder)
        {
            string directory = Path.Combine(WebRootPath, folder);
            if (!Directory.Exists(directory))
                return;
            // Only the files directly in the folder are deleted, not those in subfolders.
            foreach (var file in Directory.GetFiles(directory))
                File.Delete(file);
        }

        #endregion

        #region PBX recorder

        public void StartPbxRecorder()
        {
            // Without a recorder this does nothing.
            _collaborationServer.GetPbxTrafficRecorder()?.StartRecording();
        }

        public void StopPbxRecorder()
        {
            _collaborationServer.GetPbxTrafficRecorder()?.StopRecording();
        }

        public PbxLogFile GetPbxLogFile()
        {
            var recorder = _collaborationServer.GetPbxTrafficRecorder();
            // Without a recorder the result is an empty message list with DateTime.MinValue as its
            // start.
            return new PbxLogFile
            {
                Messages = recorder?.GetLastRecordedMessages() ?? new List<string>(),
                RecordingStart = recorder?.LastRecordingStart ?? DateTime.MinValue
            };
        }

        public bool IsPbxRecorderRunning()
        {
            // Reports false when no recorder exists.
            return _collaborationServer.GetPbxTrafficRecorder()?.IsRecording() ?? false;
        }

        #endregion

        #region Monitoring and connection quality

        public async Task<MonitoringSettingsModel?> GetMonitoringSettings()
        {
            // An empty record is used when nothing is stored, so the result is never null. The
            // sender password is decrypted below.
            var stored = await _configBase.GetMonitoringSettings() ?? new CS_MonitoringSettings();
            var sender = stored.EmailSender;
            return new MonitoringSettingsModel
            {
                Enabled = stored.Enabled,
                Muted = stored.Muted,
                AdministratorEmails = (stored.AdministratorEmails ?? new string[0]).ToList(),
                EmailSender = sender == null ? null : new MonitoringEmailSenderModel
                {
                    EmailDisplayName = sender.EmailDisplayName,
                    EmailAddress = sender.EmailAddress,
                    EmailPassword = Decrypt(sender.EmailPasswordEnc),
                    SmtpServerAddress = sender.SmtpServer,
                    SmtpServerPort = sender.SmtpServerPort,
                    UseSslTlsEncryption = sender.UseSslTlsEncryption,
                    UseAuthentication = sender.UseAuthentication,
                    CheckCertificateRevocation = sender.CheckCertificateRevocation,
                    GraphApiClientId = sender.GraphApiClientId,
                    GraphApiTenantId = sender.GraphApiTenantId,
                    GraphApiAppSecret = sender.GraphApiAppSecret,
                    SendMethod = sender.SendMethod,
                    ExpirationDate = sender.ExpirationDate
                }
            };
        }

        public async Task SetMonitoringSettings(MonitoringSettingsModel settings, bool writeToConfig = true)
        {
            // Nothing is changed when writeToConfig is false; this method updates only the store.
            if (!writeToConfig)
                return;

            // The stored record is updated in place, so its NotificationStates survive a settings
            // save.
            var stored = await _configBase.GetMonitoringSettings() ?? new CS_MonitoringSettings();
            var sender = settings.EmailSender;
            stored.Enabled = settings.Enabled;
            stored.Muted = settings.Muted;
            stored.AdministratorEmails = (settings.AdministratorEmails ?? new List<string>()).ToArray();
            // A null sender clears the stored sender; otherwise its password is encrypted.
            stored.EmailSender = sender == null ? null : new CS_MonitoringEmailSenderConfig
            {
                EmailDisplayName = sender.EmailDisplayName,
                EmailAddress = sender.EmailAddress,
                EmailPasswordEnc = Encrypt(sender.EmailPassword),
                SmtpServer = sender.SmtpServerAddress,
                SmtpServerPort = sender.SmtpServerPort,
                UseSslTlsEncryption = sender.UseSslTlsEncryption,
                UseAuthentication = sender.UseAuthentication,
                CheckCertificateRevocation = sender.CheckCertificateRevocation,
                GraphApiClientId = sender.GraphApiClientId,
                GraphApiTenantId = sender.GraphApiTenantId,
                GraphApiAppSecret = sender.GraphApiAppSecret,
                SendMethod = sender.SendMethod,
                ExpirationDate = sender.ExpirationDate
            };
            await _configBase.SaveMonitoringSettings(stored);
        }

        public async Task<ConnectionQualitySettingsModel?> GetConnectionQualitySettings()
        {
            // Falls back to an empty record when none is stored.
            return ConnectionQualitySettingsModel.FromConfig(await _configBase.GetConnectionQualitySettings() ?? new CS_ConnectionQualitySettings());
        }

        public async Task SetConnectionQualitySettings(ConnectionQualitySettingsModel settings, bool writeToConfig = true)
        {
            if (writeToConfig)
                await _configBase.SaveConnectionQualitySettings(settings.ToConfig());

            // The running tool gets the settings even when they are not persisted.
            _collaborationServer.CollaborationTools.SetConnectionQualitySettings(settings.ToCore());
        }

        public async Task<CS_MonitorNotificationState?> GetMonitoringNotificationState(string checkKey)
        {
            return (await _configBase.GetMonitoringSettings())?.NotificationStates?.FirstOrDefault(s => s.CheckKey == checkKey);
        }

        public async Task<IReadOnlyList<CS_MonitorNotificationState>> GetAllMonitoringNotificationStates()
        {
            return (await _configBase.GetMonitoringSettings())?.NotificationStates?.ToList() ?? new List<CS_MonitorNotificationState>();
        }

        public async Task SaveMonitoringNotificationState(CS_MonitorNotificationState state)
        {
            var stored = await _configBase.GetMonitoringSettings() ?? new CS_MonitoringSettings();
            stored.NotificationStates ??= new List<CS_MonitorNotificationState>();
            // Removing the entries with the same key first keeps one state per CheckKey.
            stored.NotificationStates.RemoveAll(s => s.CheckKey == state.CheckKey);
            stored.NotificationStates.Add(state);
            await _configBase.SaveMonitoringSettings(stored);
        }

        public async Task ClearMonitoringNotificationState(string checkKey)
        {
            var stored = await _configBase.GetMonitoringSettings();
            // The store is saved only when an entry was actually removed.
            if (stored?.NotificationStates == null || stored.NotificationStates.RemoveAll(s => s.CheckKey == checkKey) == 0)
                return;
            await _configBase.SaveMonitoringSettings(stored);
        }

        #endregion

        #region Secrets

        private static string Encrypt(string plain)
        {
            // Null and empty strings pass through unchanged, so an unset secret stays unset.
            return string.IsNullOrEmpty(plain) ? plain : EncryptionService.EncryptString(plain);
        }

        private static string Decrypt(string encrypted)
        {
            return string.IsNullOrEmpty(encrypted) ? encrypted : EncryptionService.DecryptString(encrypted);
        }

        /// <summary>
        /// A config given in plain text (isEncrypted false) carries its secrets unencrypted in the *Enc fields.
        /// </summary>
        private static void EncryptSecrets(Config config)
        {
            // The plain-text secrets in the *Enc fields are encrypted in place before LoadConfig
            // stores the config.
            foreach (var bot in config.Teams?.Bots ?? new CS_TeamsBot[0])
                bot.AppSecretEnc = Encrypt(bot.AppSecretEnc);
            foreach (var connection in config.HybridDatabaseConnections ?? new CS_HybridDatabaseConnection[0])
                connection.SqlPasswordEnc = Encrypt(connection.SqlPasswordEnc);
            foreach (var sender in config.EmailSenderConfigs ?? new CS_EmailSenderConfig[0])
                sender.EmailPasswordEnc = Encrypt(sender.EmailPasswordEnc);
            if (config.Monitoring?.EmailSender != null)
                config.Monitoring.EmailSender.EmailPasswordEnc = Encrypt(config.Monitoring.EmailSender.EmailPasswordEnc);
        }

        #endregion
    }
}
