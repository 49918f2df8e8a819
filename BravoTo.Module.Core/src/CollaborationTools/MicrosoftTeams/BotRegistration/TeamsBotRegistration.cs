/*
 * Runs one Teams bot for one studio of a hybrid device and forwards its calls, video and key-frame
 * requests to subscribers, with its registration id added. PBX clients are kept in a dictionary
 * that outlives each start, while the Graph client, the bot and the connection manager are rebuilt
 * by every Initialize and released by DisposeConnection. Initialize fills each new connection
 * manager with the stored PBX clients, and AddPbxClient and RemovePbxClient keep a running manager
 * in step. Every change of ConnectState and of the PBX client set raises RegistrationUpdated.
 * Callers copy the nullable fields into locals before use, and calls made while nothing is running
 * return empty results, null, false or 503.
 */
using BravoTo.Module.Core.CollaborationTools.MicrosoftTeams.BotRegistration.TeamsPbxConnection;
using BravoTo.Module.Core.Models;
using BravoTo.Module.Core.Models.EventArgs;
using BravoTo.Module.Core.Models.Teams;
using BravoTo.Module.Core.Ndi;
using BravoTo.Module.Core.Services.VideoLicense;
using BravoTo.Module.GarvidexTHPbx.Client;
using BravoTo.Module.GraphApiInterface.Models;
using BravoTo.Module.MicrosoftTeamsBot.Bot;
using BravoTo.Module.MicrosoftTeamsBot.Models;
using BravoTo.Modules.GraphApiInterface;
using BravoTo.Modules.GraphApiInterface.Models;
using Serilog;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;

namespace BravoTo.Module.Core.CollaborationTools.MicrosoftTeams.BotRegistration
{
    /// <summary>
    /// One Teams bot for one studio of a hybrid device: owns the bot, the Graph API client and the
    /// connection manager that bridges bot calls onto the studio's lines.
    /// </summary>
    public class TeamsBotRegistration : IDisposable
    {
        private readonly IVideoLicenseState _videoLicenseState;
        private readonly INdiStreamingService _ndiService;
        private readonly ILogger _logger;
        private readonly TeamsRoutes _routes;
        /// <summary>
        /// Keyed by client Id; the source each new connection manager is filled from, and the only
        /// state that survives Terminate.
        /// </summary>
        private readonly ConcurrentDictionary<Guid, IPbxClient> _pbxClients = new ConcurrentDictionary<Guid, IPbxClient>();

        private TeamsBotRegistrationSettings _settings;
        private MsTeamsConfig _config;
        /// <summary>
        /// The Graph client, bot and connection manager are null before the first Initialize and
        /// after DisposeConnection.
        /// </summary>
        private IGraphApiClient _graphApiClient;
        private TeamsBot _bot;
        private TeamsPbxConnectionManager _connectionManager;

        public Guid RegistrationId => _settings.RegistrationId;

        public TeamsBotRegistrationConnectState ConnectState { get; private set; } = TeamsBotRegistrationConnectState.DISCONNECTED;

        public event Action<Guid> RegistrationUpdated;
        public event Action<Guid, int> TeamsCallConnectionEstablished;
        public event TeamsFunctionDelegates.TeamsVideoReceivedDelegate VideoReceived;
        public event TeamsFunctionDelegates.TeamsVideoKeyFrameNeededDelegate VideoKeyFrameNeeded;
        public event Action<Guid, int> CallAdded;
        public event Action<Guid, int, CallEndedReason> CallRemoved;

        public TeamsBotRegistration(TeamsBotRegistrationSettings settings, MsTeamsConfig config, TeamsRoutes routes,
            IVideoLicenseState videoLicenseState, INdiStreamingService ndiService, ILogger logger)
        {
            _settings = settings;
            _config = config;
            _routes = routes;
            _videoLicenseState = videoLicenseState;
            _ndiService = ndiService;
            // Every log entry carries device name and studio; a null DeviceSpec gives null for
            // both.
            _logger = logger.ForContext("DeviceName", settings.DeviceSpec?.Name).ForContext("Studio", settings.DeviceSpec?.Studio);
        }

        public void Dispose()
        {
            DisposeConnection();
        }

        public TeamsBotRegistrationSettings GetSettings()
        {
            return _settings;
        }

        /// <summary>
        /// Takes effect with the next Initialize.
        /// </summary>
        public void UpdateGlobalConfig(MsTeamsConfig config)
        {
            _config = config;
        }

        /// <summary>
        /// The bot and Graph client are built from the settings and the global config at each
        /// start, so changed settings take effect with it.
        /// </summary>
        public async Task Initialize()
        {
            // Tears down any previous bot and manager first, so a repeated Initialize replaces
            // them and the old handlers are detached.
            DisposeConnection();
            UpdateConnectState(TeamsBotRegistrationConnectState.INITIALIZING);
            try
            {
                var botSettings = _settings.BotSettings;
                // Without a global config the URL, FQDN and certificate are null and both media
                // ports are 0.
                var options = new TeamsBotOptions
                {
                    TenantId = botSettings?.TenantId,
                    AppId = botSettings?.AppId,
                    AppSecret = botSettings?.AppSecret,
                    BotBaseUrl = _config?.ServerUrl,
                    MediaInstanceInternalPort = _config?.InternalMediaPort ?? 0,
                    MediaInstancePublicPort = _config?.PublicMediaPort ?? 0,
                    MediaServiceFqdn = _config?.MediaFqdn,
                    Certificate = _config?.CertificateThumbprint
                };
                // Fills the bot's AppId into the call route; e.g. route "calls/{id}" with AppId
                // "abc" gives "calls/abc". Missing routes or AppId give empty text.
                string route = (_routes?.CallRequestRoute ?? "").Replace("{id}", botSettings?.AppId ?? "");

                // Any exception here other than a TeamsBotException, such as an ArgumentException
                // from incomplete credentials, lands in the general catch and sets
                // MEDIA_PLATFORM_ERROR.
                _graphApiClient = new GraphApiClient(new GraphApiConfig
                {
                    AppId = botSettings?.AppId,
                    TenantId = botSettings?.TenantId,
                    AppSecret = botSettings?.AppSecret
                }, _logger);
                _bot = new TeamsBot(_settings.Name, options, route, _logger);
                // Reads DeviceSpec.Studio without a null check, so a registration without
                // DeviceSpec also ends in MEDIA_PLATFORM_ERROR.
                _connectionManager = new TeamsPbxConnectionManager(_settings.Name, _bot, _settings.DeviceSpec.Studio, _settings.TeamsUserMail,
                    _graphApiClient, _videoLicenseState, _ndiService, _logger);
                // Subscribed before clients are added and before the bot starts, so calls arriving
                // early are already forwarded.
                _connectionManager.TeamsCallConnectionEstablished += OnTeamsCallConnectionEstablished;
                _connectionManager.CallAdded += OnCallAdded;
                _connectionManager.CallRemoved += OnCallRemoved;
                _connectionManager.VideoReceived += OnVideoReceived;
                _connectionManager.VideoKeyFrameNeeded += OnVideoKeyFrameNeeded;
                // The manager is new on each start, so every stored PBX client has to be added
                // again.
                foreach (var pbxClient in _pbxClients.Values)
                {
                    _connectionManager.PbxClients.AddClient(pbxClient);
                }

                await _bot.Initialize();
                // CONNECTED only when the bot reports itself initialized after its start;
                // otherwise DISCONNECTED.
                UpdateConnectState(_bot.IsInitialized() ? TeamsBotRegistrationConnectState.CONNECTED : TeamsBotRegistrationConnectState.DISCONNECTED);
            }
            catch (TeamsBotException ex)
            {
                _logger.Warning(ex, "Unable to initialize Teams bot {Name}.", _settings.Name);
                // Bot error codes become specific connect states through GetConnectState.
                UpdateConnectState(GetConnectState(ex.ErrorCode));
            }
            catch (Exception ex)
            {
                _logger.Warning(ex, "Unable to initialize Teams bot {Name}.", _settings.Name);
                UpdateConnectState(TeamsBotRegistrationConnectState.MEDIA_PLATFORM_ERROR);
            }
        }

        public async Task Terminate()
        {
            // Works on a local copy, so a concurrent DisposeConnection nulling the field cannot
            // break the await.
            var bot = _bot;
            if (bot != null)
            {
                // DISCONNECTING is set only when a bot exists; without one the state goes straight
                // to DISCONNECTED.
                UpdateConnectState(TeamsBotRegistrationConnectState.DISCONNECTING);
                try
                {
                    await bot.TerminateAsync();
                }
                catch (Exception ex)
                {
                    // Errors are logged and swallowed, so DisposeConnection and DISCONNECTED
                    // always follow.
                    _logger.Warning(ex, "Unable to terminate Teams bot {Name}.", _settings.Name);
                }
            }
            DisposeConnection();
            UpdateConnectState(TeamsBotRegistrationConnectState.DISCONNECTED);
        }

        public async Task<HttpResponseMessage> ProcessIncomingTeamsCallRequest(HttpRequestMessage request)
        {
            var bot = _bot;
            if (bot == null)
            {
                // Answers 503 while no bot exists, e.g. before Initialize or after Terminate.
                return new HttpResponseMessage(HttpStatusCode.ServiceUnavailable);
            }
            return await bot.ProcessIncomingRequestAsync(request);
        }

        public async Task<bool> JoinMeeting(int accountIndex, string meetingId, string joinUrl, string subject)
        {
            var manager = _connectionManager;
            // False without a running manager, otherwise the manager's own result.
            return manager != null && await manager.JoinMeeting(accountIndex, meetingId, joinUrl, subject);
        }

        public void RequestVideoKeyFrame(int accountIndex)
        {
            _connectionManager?.RequestVideoKeyFrame(accountIndex);
        }

        public void SendVideoToTeams(int accountIndex, IntPtr data, long length, Microsoft.Skype.Bots.Media.VideoFormat format, long timeStamp)
        {
            // Frames are dropped while no manager exists.
            _connectionManager?.SendVideoToTeams(accountIndex, data, length, format, timeStamp);
        }

        /// <summary>
        /// Drops the PBX call of the account; the connection manager then drops the Teams side.
        /// </summary>
        public bool EndCall(int accountIndex)
        {
            var manager = _connectionManager;
            // True once the drop has been requested; false when not running or when no PBX client
            // holds that account.
            if (manager != null && manager.PbxClients.TryGetClient(accountIndex, out var pbxClient))
            {
                manager.PbxClients.DropCall(pbxClient.Id);
                return true;
            }
            return false;
        }

        public bool AddPbxClient(IPbxClient pbxClient)
        {
            // A duplicate Id returns false and changes nothing.
            if (!_pbxClients.TryAdd(pbxClient.Id, pbxClient))
            {
                return false;
            }
            // A running manager gets the client now; otherwise the next Initialize adds it.
            _connectionManager?.PbxClients.AddClient(pbxClient);
            RegistrationUpdated?.Invoke(RegistrationId);
            return true;
        }

        public bool RemovePbxClient(Guid pbxClientId)
        {
            if (!_pbxClients.TryRemove(pbxClientId, out _))
            {
                return false;
            }
            // Mirrors AddPbxClient: only an Id actually removed updates the running manager and
            // raises RegistrationUpdated.
            _connectionManager?.PbxClients.TryRemoveClient(pbxClientId);
            RegistrationUpdated?.Invoke(RegistrationId);
            return true;
        }

        public IEnumerable<int> GetRegisteredAccountIndices()
        {
            // Covers every stored client, whether or not the bot is running.
            return _pbxClients.Values.Select(c => c.AccountIndex).ToList();
        }

        public IEnumerable<int> GetCurrentCallAccountIndices()
        {
            // Empty while no manager exists.
            return _connectionManager?.CurrentCalls ?? new int[0];
        }

        public IEnumerable<AccountInfo> GetAccountInfos()
        {
            return _pbxClients.Values.Select(c => new AccountInfo
            {
                AccountIndex = c.AccountIndex,
                DeviceName = c.DeviceName,
                Studios = c.AllStudios
            }).ToList();
        }

        public IEnumerable<CollaborationServerCallInfo> GetCallInfos()
        {
            return _connectionManager?.GetCallInfos() ?? new List<CollaborationServerCallInfo>();
        }

        public async Task<IEnumerable<MsUser>> GetUsers(TeamsUserSearchParameters searchParams)
        {
            var graph = GetGraphApiClient();
            if (graph == null)
            {
                return new List<MsUser>();
            }
            string search = searchParams?.SearchString ?? "";
            // MaxRecords of 0, below 0 or missing becomes 255.
            int maxRecords = searchParams?.MaxRecords > 0 ? searchParams.MaxRecords : 255;
            var users = await graph.GetUsers(search, maxRecords);
            // Graph results are filtered again locally by name or mail, case-insensitively; null
            // parameters or another mode return them unfiltered.
            switch (searchParams?.SearchMode)
            {
                case TeamsUserSearchMode.NAME:
                    return users.Where(u => u.DisplayName?.Contains(search, StringComparison.OrdinalIgnoreCase) ?? false).ToList();
                case TeamsUserSearchMode.MAIL:
                    return users.Where(u => u.Mail?.Contains(search, StringComparison.OrdinalIgnoreCase) ?? false).ToList();
                default:
                    return users;
            }
        }

        public async Task<IEnumerable<MsOnlineMeeting>> GetMeetings(TeamsMeetingSearchParameters searchParams)
        {
            var graph = GetGraphApiClient();
            if (graph == null)
            {
                return new List<MsOnlineMeeting>();
            }
            // Converts through int, so both filter enums must keep the same numeric values;
            // missing parameters mean ALL.
            var dateFilter = (EventDateFilter)(int)(searchParams?.DateFilter ?? TeamsMeetingSearchDateFilter.ALL);
            int maxRecords = searchParams?.MaxRecords > 0 ? searchParams.MaxRecords : 255;
            // Meetings are searched in the calendar of the registration's TeamsUserMail.
            return await graph.GetMeetings(_settings.TeamsUserMail, dateFilter, searchParams?.SearchString ?? "", maxRecords);
        }

        public async Task<MsOnlineMeeting> GetMeeting(string meetingId)
        {
            var graph = GetGraphApiClient();
            return graph == null ? null : await graph.GetMeeting(_settings.TeamsUserMail, meetingId);
        }

        public async Task<GraphApiAccessTestResult> TestGraphApiAccess()
        {
            var graph = GetGraphApiClient();
            if (graph == null)
            {
                // Answered without contacting Graph when no client can be built.
                return new GraphApiAccessTestResult { Success = false, GlobalErrorMessage = "Incomplete bot credentials" };
            }
            return await graph.TestApiAccess(_settings.TeamsUserMail);
        }

        public MediaStatistics GetStats()
        {
            return _connectionManager?.GetStats();
        }

        public MsTeamsAudioStatistics GetAudioStats(int accountIndex)
        {
            return _connectionManager?.GetAudioStats(accountIndex);
        }

        public MsTeamsVideoStatistics GetVideoStats(int accountIndex)
        {
            return _connectionManager?.GetVideoStats(accountIndex);
        }

        /// <summary>
        /// The running bot's client, or one built from the settings; null while the credentials
        /// are incomplete.
        /// </summary>
        private IGraphApiClient GetGraphApiClient()
        {
            if (_graphApiClient != null)
            {
                return _graphApiClient;
            }
            try
            {
                var botSettings = _settings.BotSettings;
                return new GraphApiClient(new GraphApiConfig { AppId = botSettings?.AppId, TenantId = botSettings?.TenantId, AppSecret = botSettings?.AppSecret }, _logger);
            }
            catch (ArgumentException)
            {
                return null;
            }
        }

        private void DisposeConnection()
        {
            // Fields are cleared before disposal, so callers holding local copies see either the
            // old object or null.
            var manager = _connectionManager;
            _connectionManager = null;
            if (manager != null)
            {
                // Handlers come off before Dispose, so events raised during teardown are not
                // forwarded.
                manager.TeamsCallConnectionEstablished -= OnTeamsCallConnectionEstablished;
                manager.CallAdded -= OnCallAdded;
                manager.CallRemoved -= OnCallRemoved;
                manager.VideoReceived -= OnVideoReceived;
                manager.VideoKeyFrameNeeded -= OnVideoKeyFrameNeeded;
                manager.Dispose();
            }
            var bot = _bot;
            _bot = null;
            // The bot is disposed after the manager that was built on it.
            bot?.Dispose();
            // Cleared so GetGraphApiClient builds a new client from the current settings.
            _graphApiClient = null;
        }

        private static TeamsBotRegistrationConnectState GetConnectState(TeamsBotErrorCode errorCode)
        {
            switch (errorCode)
            {
                case TeamsBotErrorCode.TENANT_ID_NOT_EXISTS:
                    return TeamsBotRegistrationConnectState.TENAND_ID_NOT_EXISTS;
                case TeamsBotErrorCode.APP_ID_NOT_FOUND_IN_TENANT:
                    return TeamsBotRegistrationConnectState.APP_ID_NOT_FOUND;
                case TeamsBotErrorCode.APP_SECRET_WRONG:
                    return TeamsBotRegistrationConnectState.APP_SECRET_WRONG;
                case TeamsBotErrorCode.AZURE_CREDENTIALS_WRONG:
                    return TeamsBotRegistrationConnectState.AZURE_CREDENTIALS_WRONG;
                case TeamsBotErrorCode.MEDIA_PLATFORM_ERROR:
                    return TeamsBotRegistrationConnectState.MEDIA_PLATFORM_ERROR;
                // Any error code not listed becomes UNKNOWN_ERROR.
                default:
                    return TeamsBotRegistrationConnectState.UNKNOWN_ERROR;
            }
        }

        private void UpdateConnectState(TeamsBotRegistrationConnectState connectState)
        {
            ConnectState = connectState;
            // Raised on every set, even when the state is unchanged.
            RegistrationUpdated?.Invoke(RegistrationId);
        }

        private void OnTeamsCallConnectionEstablished(int accountIndex)
        {
            // This and the handlers below forward manager events, adding RegistrationId where the
            // delegate takes it.
            TeamsCallConnectionEstablished?.Invoke(RegistrationId, accountIndex);
        }

        private void OnCallAdded(int accountIndex)
        {
            CallAdded?.Invoke(RegistrationId, accountIndex);
        }

        private void OnCallRemoved(int accountIndex, CallEndedReason reason)
        {
            CallRemoved?.Invoke(RegistrationId, accountIndex, reason);
        }

        private void OnVideoReceived(CollaborationToolVideoReceivedEventArgs eventArgs)
        {
            VideoReceived?.Invoke(eventArgs);
        }

        private void OnVideoKeyFrameNeeded(TeamsVideoKeyFrameNeededEventArgs eventArgs)
        {
            VideoKeyFrameNeeded?.Invoke(eventArgs);
        }
    }
}
