/*
 * Serves a local JSON web API over the collaboration server. Read endpoints report version and
 * feature flags, per-studio tool setup, the audio state of a call, NDI output channels and NDI
 * sources. Write endpoints toggle NDI output, set an output channel, and store hybrid database and
 * zone configuration. Each action first rejects blocked callers through IsBlockApiCall with 401,
 * then checks its parameters, including encVersion against WebApiEncryptionVersion, with 400. Only
 * then does it read or change state through CollaborationServer.CollaborationTools or
 * ICollaborationServerConfiguration. Every result goes through WebApiResponseHelper.CreateResponse
 * with the requested encryption version, and the write actions pass a null payload.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using BravoTo.WebHost.Extensions;
using BravoTo.WebHost.Models;
using BravoTo.WebHost.Models.ApiModels;
using BravoTo.WebHost.Services;
using BravoTo.WebHost.Services.Configuator;
using BravoTo.Module.Domain.Enums;
using Microsoft.AspNetCore.Mvc;
using BravoTo.Module.Core.App;
using BravoTo.Module.Core.Models;
using BravoTo.Module.Core.Models.Teams;
using BravoTo.Module.Ndi.Models;
using Microsoft.FeatureManagement;
using Serilog;

namespace BravoTo.WebHost.Controllers.WebApi
{
    public class BravoToWebApiController : Controller
    {
        /// <summary>
        /// Shared server object whose CollaborationTools gives live access to Teams, the PBX, calls
        /// and NDI; every action that reads or changes runtime state goes through it rather than
        /// through the configuration service.
        /// </summary>
        private readonly CollaborationServer _collaborationServer;
        /// <summary>
        /// Holds both the block check that gates every action and the persisted per-device settings
        /// (WhatsApp, email sender, NDI, hybrid database and zone).
        /// </summary>
        private readonly ICollaborationServerConfiguration _collaborationServerConfig;
        private readonly IAppVersionService _appVersionService;
        private readonly IFeatureManager _featureManager;
        private readonly ILogger _logger;

        /// <summary>
        /// All dependencies arrive through ASP.NET Core constructor injection; the controller keeps
        /// no state of its own beyond these references.
        /// </summary>
        public BravoToWebApiController(
            CollaborationServer collaborationServer, 
            ICollaborationServerConfiguration collaborationServerConfig,
            IAppVersionService appVersionService,
            IFeatureManager featureManager,
            ILogger logger)
        {
            _collaborationServer = collaborationServer;
            _collaborationServerConfig = collaborationServerConfig;
            _appVersionService = appVersionService;
            _featureManager = featureManager;
            _logger = logger;
        }

        [HttpGet, Route("/api/info"), Produces("application/json")]
        public async Task<ActionResult<string>> Info([FromQuery] int encVersion)
        {
            // The block check runs before any validation, so a blocked caller gets 401 even when
            // its parameters are invalid, and no Verbose entry is written for it.
            if (_collaborationServerConfig.IsBlockApiCall(this.Request))
            {
                _logger.Warning("Web API {Route} access from public URL", "/api/info");
                return Unauthorized();
            }
            
            _logger.Verbose("Web API {Route}", "/api/info");

            // Enum.IsDefined accepts only an integer that matches a declared
            // WebApiEncryptionVersion member, so the cast in the response call below only ever
            // sees a declared value; anything else ends the request with 400.
            if (!Enum.IsDefined(typeof(WebApiEncryptionVersion), encVersion))
            {
                _logger.Warning("Web API {Route}: Invalid input parameters", "/api/info");
                return BadRequest();
            }

            // The version fields are plain reads from the version service; the three flags each
            // await the feature manager for their named feature, one after another.
            var info = new WebApiInfo
            {
                Version = _appVersionService.Version,
                PbxVersion = _appVersionService.PbxVersion,
                VideoHubVersion = _appVersionService.VideoHubVersion,
                WebApiVersion = _appVersionService.WebApiVersion,
                TeamsEnabled = await _featureManager.IsEnabledAsync("MicrosoftTeams"),
                WebRtcEnabled = await _featureManager.IsEnabledAsync("WebRtc"),
                WhatsAppEnabled = await _featureManager.IsEnabledAsync("WhatsApp")
            };
            return WebApiResponseHelper.CreateResponse(info, (WebApiEncryptionVersion)encVersion);
        }

        [HttpGet, Route("/api/studioinfo"), Produces("application/json")]
        public async Task<ActionResult<string>> StudioInfo([FromQuery] int encVersion, [FromQuery] string deviceName, [FromQuery] int studio)
        {
            // ForContext attaches the device name and studio to every entry written through this
            // logger, so the warnings below carry them without repeating them in each template.
            var logger = _logger
                .ForContext("DeviceName", deviceName)
                .ForContext("Studio", studio);
            
            if (_collaborationServerConfig.IsBlockApiCall(Request))
            {
                logger.Warning("Web API {Route} access from public URL", "/api/studioinfo");
                return Unauthorized();
            }
            
            logger.Verbose("Web API {Route}", "/api/studioinfo");

            // The studio index must be zero or more and the device name non-empty, because both
            // are used to match configuration entries and PBX clients further down.
            if (!Enum.IsDefined(typeof(WebApiEncryptionVersion), encVersion) 
                || string.IsNullOrEmpty(deviceName)
                || studio < 0)
            {
                logger.Warning("Web API {Route}: Invalid input parameters", "/api/studioinfo");
                return BadRequest();
            }

            // All four sections are created up front, so the response always contains them; a tool
            // that is not configured keeps its section with properties left at their defaults.
            var studioInfo = new WebApiStudioInfo
            {
                MsTeamsInfo = new MsTeamsStudioInfo(),
                WhatsAppInfo = new WhatsAppStudioInfo(),
                EmailSenderInfo = new EmailSenderStudioInfo(),
                NdiInfo = new NdiStudioInfo()
            };
            
            // Device names are translated to the hybrid device id that the configuration lookups
            // below are keyed on; an unknown name ends the request with 400 rather than returning
            // an all-empty result.
            var deviceId = await _collaborationServerConfig.GetHybridDeviceIdFromDeviceName(deviceName);
            if (string.IsNullOrEmpty(deviceId))
            {
                logger.Warning("Web API {Route}: Device with name {DeviceName} not found.", "/api/studioinfo", deviceName);
                return BadRequest();
            }
            
            // Teams data is filled in only when the Teams tool exists; the first bot registration
            // whose device name and studio both match is used, and IsAvailable is true only when
            // that registration's connect state is Ok.
            if (_collaborationServer.CollaborationTools.TryGetMicrosoftTeams(out var teams))
            {
                var botRegistrationSettings = teams.GetBotRegistrationSettings().FirstOrDefault(
                    b => b.DeviceSpec.Name == deviceName && b.DeviceSpec.Studio == studio);
                if (botRegistrationSettings != null)
                {
                    var botRegistrationState = teams.GetBotRegistrationInfo(botRegistrationSettings.RegistrationId);
                    studioInfo.MsTeamsInfo.IsConfigured = true;
                    studioInfo.MsTeamsInfo.IsAvailable = botRegistrationState.ConnectState == TeamsBotRegistrationConnectState.Ok;
                    studioInfo.MsTeamsInfo.BotName = botRegistrationSettings.Name;
                    studioInfo.MsTeamsInfo.EmailAddress = botRegistrationSettings.TeamsUserMail;
                }
            }

            // Configured means a settings model came back. Availability also requires a non-empty
            // API key and at least one PBX client of this studio with EnableWhatsApp. Because of
            // the && short-circuit, the PBX clients are not queried when the key is missing.
            var whatsAppSettingsModel = await _collaborationServerConfig.GetWhatsAppSettings(deviceId, studio, false);
            if (whatsAppSettingsModel != null)
            {
                studioInfo.WhatsAppInfo.IsConfigured = true;
                studioInfo.WhatsAppInfo.WhatsAppNumber = whatsAppSettingsModel.WhatsAppNumber;
                studioInfo.WhatsAppInfo.IsCallingEnabled = whatsAppSettingsModel.CallingEnabled;
                studioInfo.WhatsAppInfo.IsAvailable = 
                    IsWhatsAppApiReachable(whatsAppSettingsModel) &&
                    _collaborationServer.CollaborationTools.Pbx
                        .GetClientsOfStudio(deviceName, studio)
                        .Any(c => c.EnableWhatsApp);
            }

            // As with WhatsApp, a non-null config marks the email sender as configured and
            // supplies its address; a null result leaves that section unconfigured.
            var emailSenderConfigModel = await _collaborationServerConfig.GetEmailSenderConfig(deviceId, studio); 
            if (emailSenderConfigModel != null)
            {
                studioInfo.EmailSenderInfo.IsConfigured = true;
                studioInfo.EmailSenderInfo.EmailAddress = emailSenderConfigModel.EmailAddress;
            }

            // NDI settings for the device id and studio provide the sender name; without them the
            // NDI section stays at its defaults.
            var ndiSettings = await _collaborationServerConfig.GetNdiSettings(deviceId, studio);
            if (ndiSettings != null)
            {
                studioInfo.NdiInfo.IsConfigured = true;
                studioInfo.NdiInfo.SenderName = ndiSettings.SenderName;
            }
            
            return WebApiResponseHelper.CreateResponse(studioInfo, (WebApiEncryptionVersion)encVersion);
        }

        /// <summary>
        /// Treats WhatsApp as reachable purely from the stored settings: it is false for a null
        /// model or an empty or null ApiKey, and nothing is contacted over the network.
        /// </summary>
        private static bool IsWhatsAppApiReachable(WhatsAppSettingsModel settings)
        {
            return settings != null && !string.IsNullOrEmpty(settings.ApiKey);
        }

        [HttpGet, Route("/api/callaudioinfo"), Produces("application/json")]
        public ActionResult<string> CallAudioInfo(
            [FromQuery] string deviceName, 
            [FromQuery] int accountIndex, 
            [FromQuery] int encVersion)
        {
            // Context carries the device name and account index, which together identify the call
            // being asked about.
            var logger = _logger
                .ForContext("DeviceName", deviceName)
                .ForContext("AccountIndex", accountIndex);
            
            if (_collaborationServerConfig.IsBlockApiCall(Request))
            {
                logger.Warning("Web API {Route} access from public URL", "/api/callaudioinfo");
                return Unauthorized();
            }
            logger.Verbose("Web API {Route}", "/api/callaudioinfo");

            if (string.IsNullOrEmpty(deviceName) 
                || !Enum.IsDefined(typeof(WebApiEncryptionVersion), encVersion)  
                || accountIndex < 0)
            {
                logger.Warning("Web API {Route}: Invalid input parameters", "/api/callaudioinfo");
                return BadRequest();
            }

            // Picks the first call on the device whose AccountIndex matches; when none matches,
            // the response still succeeds but describes an inactive call.
            var call = _collaborationServer.CollaborationTools.GetCalls(deviceName).FirstOrDefault(c => c.AccountIndex == accountIndex);
            WebApiCallAudioInfo info;
            if (call == null)
            {
                // The inactive case uses -1 for Tool and the Unknown codec, so a client can read
                // the same fields whether or not a call exists; AudioCodecName is "Unknown" here
                // via the fallback in GetAudioCodecName.
                info = new WebApiCallAudioInfo
                {
                    IsCallActive = false,
                    Tool = -1,
                    AudioCodec = (int)GarvidexAudioCodec.Unknown,
                    AudioCodecName = GetAudioCodecName(GarvidexAudioCodec.Unknown)
                };
            }
            else
            {
                // For an active call, Tool and AudioCodec are sent as the integer values of their
                // enums, alongside a readable codec name; for example, an Opus call yields the
                // Opus integer value and the name "Opus".
                info = new WebApiCallAudioInfo
                {
                    IsCallActive = true,
                    Tool = (int)call.Tool,
                    AudioCodec = (int)call.AudioCodec,
                    AudioCodecName = GetAudioCodecName(call.AudioCodec)
                };
            }
            return WebApiResponseHelper.CreateResponse(info, (WebApiEncryptionVersion)encVersion);
        }

        /// <summary>
        /// Maps codecs to display names; ULaw is reported as "G.711". Any value without a case,
        /// including Unknown, falls out of the switch to "Unknown".
        /// </summary>
        private static string GetAudioCodecName(GarvidexAudioCodec audioCodec)
        {
            switch (audioCodec)
            {
                case GarvidexAudioCodec.ULaw:
                    return "G.711";
                case GarvidexAudioCodec.G722:
                    return "G.722";
                case GarvidexAudioCodec.Opus:
                    return "Opus";
                case GarvidexAudioCodec.Red:
                    return "RED";
                case GarvidexAudioCodec.Pcm16k:
                    return "PCM 16k";
                case GarvidexAudioCodec.Pcm48k:
                    return "PCM 48k";
                case GarvidexAudioCodec.Teams:
                    return "Teams";
            }
            
            return "Unknown";
        }
        
        [HttpPatch, Route("/api/setndioutput"), Produces("application/json")]
        public ActionResult<string> SetNDIOutput(
            [FromQuery] string deviceName, 
            [FromQuery] int accountIndex, 
            [FromQuery] int studio,
            [FromQuery] int encVersion)
        {
            // Context includes the account index and studio because both, together with the device
            // name, select the NDI stream that is toggled.
            var logger = _logger
                .ForContext("DeviceName", deviceName)
                .ForContext("AccountIndex", accountIndex)
                .ForContext("Studio", studio);
            
            if (_collaborationServerConfig.IsBlockApiCall(Request))
            {
                logger.Warning("Web API {Route} access from public URL", "/api/setndioutput");
                return Unauthorized();
            }
            logger.Verbose("Web API {Route}", "/api/setndioutput");

            if (string.IsNullOrEmpty(deviceName) 
                || !Enum.IsDefined(typeof(WebApiEncryptionVersion), encVersion)  
                || accountIndex < 0
                || studio < 0)
            {
                logger.Warning("Web API {Route}: Invalid input parameters", "/api/setndioutput");
                return BadRequest();
            }
            
            // This toggles rather than sets, so two identical requests return the stream to its
            // starting state; the response carries no payload, leaving the client to read the
            // resulting state elsewhere.
            _collaborationServer.CollaborationTools.ToggleNdiStreamingState(deviceName, accountIndex, studio);

            return WebApiResponseHelper.CreateResponse(null, (WebApiEncryptionVersion)encVersion);
        }

        [HttpPatch, Route("/api/setndioutputchannel"), Produces("application/json")]
        public ActionResult<string> SetNDIOutputChannel(
            [FromQuery] string deviceName,
            [FromQuery] int accountIndex,
            [FromQuery] int studio,
            [FromQuery] int channel,
            [FromQuery] int encVersion)
        {
            // Same context and validation as SetNDIOutput; the channel value itself passes through
            // without a range check here.
            var logger = _logger
                .ForContext("DeviceName", deviceName)
                .ForContext("AccountIndex", accountIndex)
                .ForContext("Studio", studio);

            if (_collaborationServerConfig.IsBlockApiCall(Request))
            {
                logger.Warning("Web API {Route} access from public URL", "/api/setndioutputchannel");
                return Unauthorized();
            }
            logger.Verbose("Web API {Route}", "/api/setndioutputchannel");

            if (string.IsNullOrEmpty(deviceName)
                || !Enum.IsDefined(typeof(WebApiEncryptionVersion), encVersion)
                || accountIndex < 0
                || studio < 0)
            {
                logger.Warning("Web API {Route}: Invalid input parameters", "/api/setndioutputchannel");
                return BadRequest();
            }
            // The argument order of SetNDIOutputChannel is account index, studio, device name,
            // channel, which differs from the query parameter order, so keep it in mind when
            // editing this call.
            _collaborationServer.CollaborationTools.SetNDIOutputChannel(accountIndex, studio, deviceName, channel);
            return WebApiResponseHelper.CreateResponse(null, (WebApiEncryptionVersion)encVersion);
        }

        [HttpGet, Route("/api/getndioutputchannels"), Produces("application/json")]
        public ActionResult<string> GetNdiOutputChannels(
            [FromQuery] string deviceName,
            [FromQuery] int studio,
            [FromQuery] int encVersion)
        {
            // No account index is needed here: channels are queried per device and studio.
            var logger = _logger
                .ForContext("DeviceName", deviceName)
                .ForContext("Studio", studio);
            
            if (_collaborationServerConfig.IsBlockApiCall(Request))
            {
                logger.Warning("Web API {Route} access from public URL", "/api/getndioutputchannels");
                return Unauthorized();
            }
            logger.Verbose("Web API {Route}", "/api/getndioutputchannels");

            if (!Enum.IsDefined(typeof(WebApiEncryptionVersion), encVersion)   
                || string.IsNullOrEmpty(deviceName)
                || studio < 0)
            {
                logger.Warning("Web API {Route}: Invalid input parameters", "/api/getndioutputchannels");
                return BadRequest();
            }

            // When the lookup reports failure, the out value is replaced with a zero-filled array
            // of length 8, so the client always receives an array rather than null.
            if (!_collaborationServer.CollaborationTools.GetNDIOutputChannels(studio, deviceName, out var activeOutputChannelsMap))
            {
                activeOutputChannelsMap = new int[8];
            }

            return WebApiResponseHelper.CreateResponse(activeOutputChannelsMap, (WebApiEncryptionVersion)encVersion);
        }
        
        [HttpPut, Route("/api/setdatabaseconnection"), Produces("application/json")]
        public async Task<ActionResult<string>> SetHybridDatabaseConnection(
            [FromBody] HybridDatabaseConnectionInfoModel dbConnection, 
            [FromQuery] int encVersion)
        {
            // The body can be null when it is missing or cannot be bound, and it is logged before
            // it is validated, so the context and Verbose values use ?. to avoid dereferencing it.
            var logger = _logger
                .ForContext("DeviceName", dbConnection?.DeviceName)
                .ForContext("Studio", dbConnection?.Studio);
            
            if (_collaborationServerConfig.IsBlockApiCall(Request))
            {
                logger.Warning("Web API {Route} access from public URL", "/api/setdatabaseconnection");
                return Unauthorized();
            }
            
            logger.Verbose("Web API {Route}: SqlServer={SqlServer}, SqlDatabase={Database}",
                "/api/setdatabaseconnection",
                dbConnection?.SqlServer, 
                dbConnection?.SqlDatabase);

            // Only a null body and the encryption version are rejected here; the connection fields
            // are passed on unchecked to SetHybridDatabaseConnection.
            if (dbConnection == null || !Enum.IsDefined(typeof(WebApiEncryptionVersion), encVersion))
            {
                logger.Warning("Web API {Route}: Invalid input parameters", "/api/setdatabaseconnection");
                return BadRequest();
            }

            await _collaborationServerConfig.SetHybridDatabaseConnection(dbConnection);
            return WebApiResponseHelper.CreateResponse(null, (WebApiEncryptionVersion)encVersion);
        }
        
        [HttpPut, Route("/api/setzoneconfiguration"), Produces("application/json")]
        public async Task<ActionResult<string>> SetHybridZoneConfiguration(
            [FromBody] HybridZoneConfigurationInfoModel zoneConfig, 
            [FromQuery] int encVersion)
        {
            // As with the database endpoint, the body is read with ?. because logging comes before
            // the null check.
            var logger = _logger
                .ForContext("DeviceName", zoneConfig?.DeviceName)
                .ForContext("ZoneId", zoneConfig?.ZoneId);
            
            if (_collaborationServerConfig.IsBlockApiCall(Request))
            {
                logger.Warning("Web API {Route} access from public URL", "/api/setzoneconfiguration");
                return Unauthorized();
            }
            // The studio count falls back to 0 when the body or its Studios list is null, so the
            // log line can always be written.
            logger.Verbose("Web API {Route}: ZoneName={ZoneName}, Studios={StudioCount}, SchemaVersion={SchemaVersion}",
                "/api/setzoneconfiguration",
                zoneConfig?.ZoneName,
                zoneConfig?.Studios?.Count ?? 0,
                zoneConfig?.SchemaVersion);

            // Unlike the database endpoint, this one also requires a non-empty DeviceName before
            // the configuration is stored.
            if (zoneConfig == null || string.IsNullOrEmpty(zoneConfig.DeviceName) || !Enum.IsDefined(typeof(WebApiEncryptionVersion), encVersion))
            {
                logger.Warning("Web API {Route}: Invalid input parameters", "/api/setzoneconfiguration");
                return BadRequest();
            }

            await _collaborationServerConfig.SetHybridZoneConfiguration(zoneConfig);
            return WebApiResponseHelper.CreateResponse(null, (WebApiEncryptionVersion)encVersion);
        }
        
        /// <summary>
        /// Takes only encVersion, because the NDI source list does not depend on device or studio.
        /// </summary>
        [HttpGet, Route("/api/getndisources"), Produces("application/json")]
        public ActionResult<string> GetNDISources([FromQuery] int encVersion)
        {
            if (_collaborationServerConfig.IsBlockApiCall(Request))
            {
                _logger.Warning("Web API {Route} access from public URL", "/api/getndisources");
                return Unauthorized();
            }
            
            _logger.Verbose("Web API {Route}", "/api/getndisources");

            if (!Enum.IsDefined(typeof(WebApiEncryptionVersion), encVersion))
            {
                _logger.Warning("Web API {Route}: Invalid input parameters", "/api/getndisources");
                return BadRequest();
            }
            
            // Each available source is projected to just its Name and Url. Select is deferred, so
            // this projection runs only when CreateResponse, or whatever it hands the sequence to,
            // enumerates it.
            return WebApiResponseHelper.CreateResponse(
                _collaborationServer.CollaborationTools.GetAvailableNdiSources().Select(s => new NdiVideoSourceInfo
                {
                    Name = s.Name,
                    Url = s.Url

                }), (WebApiEncryptionVersion)encVersion);
        }

        [HttpPatch, Route("/api/setndiinput"), Produces("application/json")]
        public ActionResult<string> SetNDIInput(
            [FromQuery] string deviceName, 
            [FromQuery] int accountIndex, 
            [FromQuery] int studio, 
            [FromQuery] bool activate,
            [FromQuery] string sourceName, 
            [FromQuery] string sourceUrl,
            [FromQuery] int encVersion)
        {
            // Context is built the same way as for the other NDI endpoints, from device name,
            // account index and studio.
            var logger = _logger
                .ForContext("DeviceName", deviceName)
                .ForContext("AccoundIndex", accountIndex)
                .ForContext("Studio", studio);
                
            if (_collaborationServerConfig.IsBlockApiCall(Request))
            {
                logger.Warning("Web API {Route} access from public URL", "/api/setndiinput");
                return Unauthorized();
            }

            logger.Verbose("Web API {Route}", "/api/setndiinput");
            // The same combined check as the NDI output endpoints: a declared encryption version,
            // a non-empty device name, and a non-negative account index and studio.
            if (!Enum.IsDefined(typeof(WebApiEncryptionVersion), encVersion)   
                || string.IsNullOrEmpty(deviceName)
                || accountIndex < 0
                || studio < 0)
            {
                logger.Warning("Web API {Route}: Invalid input parameters", "/api/setndiinput");
                return BadRequest();
            }


            return WebApiResponseHelper.CreateResponse(null, (WebApiEncryptionVersion)encVersion);
        }
        
    }
}
