/*
 * Wraps one TeamsInterface, created in Initialize, and presents its bot registrations as a generic
 * collaboration tool keyed by hybrid device name, studio and PBX account index. Queries and
 * commands go to _teams or its BotRegistrations, usually unchanged. Events from the interface come
 * back through private handlers: registration-level events keep their Guid, while call events are
 * turned into device name and studio by looking up the registration's DeviceSpec. Dispose and
 * Terminate detach those handlers and dispose the interface, so nothing reaches this adapter's
 * subscribers after teardown.
 */
using BravoTo.Module.Core.ClientVideo;
using BravoTo.Module.Core.CollaborationTools.MicrosoftTeams;
using BravoTo.Module.Core.Models;
using BravoTo.Module.Core.Models.EventArgs;
using BravoTo.Module.Core.Models.Teams;
using BravoTo.Module.Core.Ndi;
using BravoTo.Module.Core.Pbx;
using BravoTo.Module.Core.Services.VideoLicense;
using BravoTo.Module.GraphApiInterface.Models;
using BravoTo.Modules.GraphApiInterface.Models;
using Serilog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;

namespace BravoTo.Module.Core.CollaborationTools
{
    /// <summary>
    /// Adapter that exposes the Teams interface and its bot registrations through
    /// ICollaborationTool. Initialize must run before the other members.
    /// </summary>
    public class CollaborationToolMsTeams : ICollaborationTool, IDisposable
    {
        private readonly ILogger _logger;
        private readonly IPbxClientsHandler _pbx;
        private readonly IVideoLicenseState _videoLicenseState;
        private readonly IClientVideoProvider _clientVideoProvider;
        private readonly INdiStreamingService _ndiService;
        /// <summary>
        /// Null until Initialize runs; every member except Dispose dereferences it.
        /// </summary>
        private TeamsInterface _teams;

        public event CollaborationToolsFunctionDelegates.CollaborationServerCallUpdatedDelegate CallAdded;
        public event CollaborationToolsFunctionDelegates.CollaborationServerCallRemovedDelegate CallRemoved;
        public event CollaborationToolsFunctionDelegates.CollaborationServerCallUpdatedDelegate CallConnectionEstablished;
        public event CollaborationToolsFunctionDelegates.CollaborationToolVideoReceivedDelegate VideoReceived;
        public event CollaborationToolsFunctionDelegates.CollaborationToolVideoKeyFrameNeededDelegate VideoKeyFrameNeeded;

        public event Action<MsTeamsConnectState> ConnectStateUpdated;
        public event Action<Guid> BotRegistrationUpdated;
        public event Action<Guid> BotRegistrationRemoved;

        public CollaborationToolMsTeams(IPbxClientsHandler pbx, IVideoLicenseState videoLicenseState, IClientVideoProvider clientVideoProvider, INdiStreamingService ndiService, ILogger logger)
        {
            _pbx = pbx;
            _videoLicenseState = videoLicenseState;
            _clientVideoProvider = clientVideoProvider;
            _ndiService = ndiService;
            _logger = logger;
        }

        public void Initialize(TeamsRoutes routes)
        {
            // Each call builds a new interface from the routes and the shared services, then wires
            // every interface event to the handler that re-raises it here.
            _teams = new TeamsInterface(routes, _pbx, _videoLicenseState, _clientVideoProvider, _ndiService, _logger);
            _teams.ServerConnectStateUpdated += OnServerConnectStateUpdated;
            _teams.RegistrationUpdated += OnRegistrationUpdated;
            _teams.RegistrationRemoved += OnRegistrationRemoved;
            _teams.CallAdded += OnCallAdded;
            _teams.TeamsCallConnectionEstablished += OnCallConnectionEstablished;
            _teams.CallRemoved += OnCallRemoved;
            _teams.VideoReceived += OnVideoReceived;
            _teams.VideoKeyFrameNeeded += OnVideoKeyFrameNeeded;
        }

        public void Dispose()
        {
            // Lets Dispose run safely when Initialize never ran.
            if (_teams != null)
            {
                // Handlers are detached before the interface is disposed, so events raised during
                // its teardown do not reach this adapter's subscribers.
                _teams.ServerConnectStateUpdated -= OnServerConnectStateUpdated;
                _teams.RegistrationUpdated -= OnRegistrationUpdated;
                _teams.RegistrationRemoved -= OnRegistrationRemoved;
                _teams.CallAdded -= OnCallAdded;
                _teams.TeamsCallConnectionEstablished -= OnCallConnectionEstablished;
                _teams.CallRemoved -= OnCallRemoved;
                _teams.VideoReceived -= OnVideoReceived;
                _teams.VideoKeyFrameNeeded -= OnVideoKeyFrameNeeded;
                _teams.Dispose();
            }
        }

        #region ICollaborationTool implementation

        public bool IsCallActive(string deviceName, int accountIndex)
        {
            // Looks at calls of the device across all its studios, so a matching account index in
            // any studio counts as active.
            return _teams.BotRegistrations.GetCallInfos(deviceName).Any(c => c.AccountIndex == accountIndex);
        }

        public void RequestVideoKeyFrame(string deviceName, int accountIndex)
        {
            // Nothing is requested unless some registration of the device has a call on that
            // account.
            if (TryGetRegistrationIdWithActiveCall(deviceName, accountIndex, out var registrationId))
            {
                _teams.BotRegistrations.RequestTeamsVideoKeyFrame(registrationId, accountIndex);
            }
        }

        public IEnumerable<HybridStudioInfo> GetRelevantDevices()
        {
            // Registrations that are null or have no DeviceSpec are skipped; ToList returns a
            // snapshot taken at call time.
            return _teams.BotRegistrations.GetRegistrationSettings().Where(s => s?.DeviceSpec != null).Select(s => s.DeviceSpec).ToList();
        }

        public IEnumerable<AccountInfo> GetAccounts()
        {
            return _teams.BotRegistrations.GetAccountInfos();
        }

        public IEnumerable<AccountInfo> GetAccounts(string deviceName)
        {
            return _teams.BotRegistrations.GetAccountInfos(deviceName);
        }

        public IEnumerable<AccountInfo> GetAccounts(string deviceName, int studio)
        {
            return _teams.BotRegistrations.GetAccountInfos(deviceName, studio);
        }

        public IEnumerable<CollaborationServerCallInfo> GetCalls()
        {
            return _teams.BotRegistrations.GetCallInfos();
        }

        public IEnumerable<CollaborationServerCallInfo> GetCalls(string deviceName)
        {
            return _teams.BotRegistrations.GetCallInfos(deviceName);
        }

        public IEnumerable<CollaborationServerCallInfo> GetCalls(string deviceName, int studio)
        {
            return _teams.BotRegistrations.GetCallInfos(deviceName, studio);
        }

        public bool EndCall(string deviceName, int accountIndex)
        {
            // False when no registration of the device has an active call on the account, or when
            // that registration's EndCall returns false.
            return TryGetRegistrationIdWithActiveCall(deviceName, accountIndex, out var registrationId)
                   && _teams.BotRegistrations.EndCall(registrationId, accountIndex);
        }

        public async Task Reset()
        {
            await _teams.Reset();
        }

        /// <summary>
        /// Disconnects every bot, which frees the media ports, and detaches from the interface.
        /// </summary>
        public async Task Terminate()
        {
            // The reset runs before Dispose, so state events it raises still reach subscribers
            // while the handlers are attached.
            await _teams.ResetConnectionSettings();
            Dispose();
        }

        public MediaStatistics GetMediaStatistics()
        {
            return _teams.BotRegistrations.GetMediaStats();
        }

        public AudioStatistics GetAudioStatistics(string deviceName, int accountIndex)
        {
            return _teams.BotRegistrations.GetAudioStats(deviceName, accountIndex);
        }

        public VideoStatistics GetVideoStatistics(string deviceName, int accountIndex)
        {
            return _teams.BotRegistrations.GetVideoStats(deviceName, accountIndex);
        }

        #endregion

        #region Configuration

        public Task SetConfig(MsTeamsConfig config)
        {
            return _teams.SetConfig(config);
        }

        public MsTeamsConfig GetConfig()
        {
            return _teams.GetConfig();
        }

        public MsTeamsConfigInfo GetConfigInfo()
        {
            return _teams.GetConfigInfo();
        }

        public Task ResetConnectionSettings()
        {
            return _teams.ResetConnectionSettings();
        }

        public Task<UpdateMsTeamsBotResult> AddOrUpdateBotRegistration(TeamsBotRegistrationSettings registrationSettings)
        {
            return _teams.AddOrUpdateBotRegistration(registrationSettings);
        }

        public Task RemoveBotRegistration(Guid registrationId)
        {
            return _teams.RemoveBotRegistration(registrationId);
        }

        public IEnumerable<TeamsBotRegistrationSettings> GetBotRegistrationSettings()
        {
            return _teams.BotRegistrations.GetRegistrationSettings();
        }

        public TeamsBotRegistrationSettings GetBotRegistrationSettings(string deviceName, int studio)
        {
            return _teams.BotRegistrations.GetRegistrationSettings(deviceName, studio);
        }

        public TeamsBotRegistrationSettings GetBotRegistrationSettings(Guid registrationId)
        {
            return _teams.BotRegistrations.GetRegistrationSettings(registrationId);
        }

        public TeamsBotRegistrationInfo GetBotRegistrationInfo(Guid registrationId)
        {
            return _teams.BotRegistrations.GetRegistrationInfo(registrationId);
        }

        public Task<GraphApiAccessTestResult> TestGraphApiAccess(Guid registrationId)
        {
            return _teams.BotRegistrations.TestGraphApiAccess(registrationId);
        }

        #endregion

        #region Calls, meetings and users

        public Task<HttpResponseMessage> ProcessCallRequest(HttpRequestMessage request, string appId)
        {
            return _teams.BotRegistrations.ProcessCallRequest(request, appId);
        }

        public Task<bool> JoinMeeting(Guid registrationId, int accountIndex, string meetingId, string joinUrl, string subject)
        {
            return _teams.BotRegistrations.JoinMeeting(registrationId, accountIndex, meetingId, joinUrl, subject);
        }

        public async Task<MsUser[]> SearchMsUsers(Guid registrationId, TeamsUserSearchParameters searchParams)
        {
            // ToArray forces the awaited sequence into an array before it is returned.
            return (await _teams.BotRegistrations.GetUsers(registrationId, searchParams)).ToArray();
        }

        public async Task<MsOnlineMeeting[]> SearchMsMeetings(Guid registrationId, TeamsMeetingSearchParameters searchParams)
        {
            return (await _teams.BotRegistrations.GetMeetings(registrationId, searchParams)).ToArray();
        }

        public Task<MsOnlineMeeting> SearchMsMeeting(Guid registrationId, string meetingId)
        {
            return _teams.BotRegistrations.GetMeeting(registrationId, meetingId);
        }

        #endregion

        #region Utils

        private bool TryGetRegistrationIdWithActiveCall(string deviceName, int accountIndex, out Guid registrationId)
        {
            // Takes the first registration whose device name matches and whose calls for that
            // device and studio include the account index; e.g. device X has studios 1 and 2 and
            // account 3 is in a call in studio 2, so studio 2's registration is chosen.
            var settings = _teams.BotRegistrations.GetRegistrationSettings()
                .FirstOrDefault(s => s?.DeviceSpec?.Name == deviceName
                                     && _teams.BotRegistrations.GetCallInfos(deviceName, s.DeviceSpec.Studio).Any(c => c.AccountIndex == accountIndex));
            // Guid.Empty is written only so the out parameter is set; callers check the return
            // value instead.
            registrationId = settings?.RegistrationId ?? Guid.Empty;
            return settings != null;
        }

        private bool TryGetDevice(Guid registrationId, out HybridStudioInfo device)
        {
            // Null when the registration is unknown or has no DeviceSpec.
            device = _teams.BotRegistrations.GetRegistrationSettings(registrationId)?.DeviceSpec;
            return device != null;
        }

        #endregion

        #region Event handlers

        private void OnServerConnectStateUpdated(MsTeamsConnectState connectState)
        {
            ConnectStateUpdated?.Invoke(connectState);
        }

        private void OnRegistrationUpdated(Guid registrationId)
        {
            BotRegistrationUpdated?.Invoke(registrationId);
        }

        private void OnRegistrationRemoved(Guid registrationId)
        {
            BotRegistrationRemoved?.Invoke(registrationId);
        }

        private void OnCallAdded(Guid registrationId, int accountIndex)
        {
            // When the registration can no longer be resolved to a device, for instance after its
            // removal, no event is raised.
            if (TryGetDevice(registrationId, out var device))
            {
                CallAdded?.Invoke(new CollaborationServerCallUpdatedEventArgs { HybridDeviceName = device.Name, Studio = device.Studio, PbxAccountIndex = accountIndex });
            }
        }

        private void OnCallConnectionEstablished(Guid registrationId, int accountIndex)
        {
            if (TryGetDevice(registrationId, out var device))
            {
                // Same translation as for added calls: registration id becomes device name and
                // studio, with the account index kept.
                CallConnectionEstablished?.Invoke(new CollaborationServerCallUpdatedEventArgs { HybridDeviceName = device.Name, Studio = device.Studio, PbxAccountIndex = accountIndex });
            }
        }

        private void OnCallRemoved(Guid registrationId, int accountIndex, CallEndedReason reason)
        {
            if (TryGetDevice(registrationId, out var device))
            {
                // The end reason from the interface is passed on unchanged alongside the device
                // and account.
                CallRemoved?.Invoke(new CollaborationServerCallRemovedEventArgs { HybridDeviceName = device.Name, Studio = device.Studio, PbxAccountIndex = accountIndex, Reason = reason });
            }
        }

        private void OnVideoReceived(CollaborationToolVideoReceivedEventArgs eventArgs)
        {
            // Video arrives already in the collaboration-tool argument type, so it is forwarded as
            // is.
            VideoReceived?.Invoke(eventArgs);
        }

        private void OnVideoKeyFrameNeeded(TeamsVideoKeyFrameNeededEventArgs eventArgs)
        {
            // Only device name and account index are copied; the outgoing arguments carry no
            // studio.
            VideoKeyFrameNeeded?.Invoke(new CollaborationToolVideoKeyFrameNeededEventArgs { HybridDeviceName = eventArgs.DeviceName, PbxAccountIndex = eventArgs.AccountIndex });
        }

        #endregion
    }
}
