/*
 * Sits in front of a TeamsBotRegistrationList that holds the Teams bot registrations, and exposes
 * them to the rest of the module. Add/update requests are validated against the settings of all
 * current registrations, and incoming HTTP call requests are routed to a registration by app id.
 * Client video frames are pushed to the registration bound to the frame's device and studio, and
 * the list's events are raised again as this class's own events. Query methods turn
 * per-registration settings, accounts, calls and statistics into combined results. A single-slot
 * semaphore makes add/update, the disconnect-all pass and the connect-all pass run one at a time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using BravoTo.Module.Core.ClientVideo;
using BravoTo.Module.Core.Constants;
using BravoTo.Module.Core.Models;
using BravoTo.Module.Core.Models.EventArgs;
using BravoTo.Module.Core.Models.Teams;
using BravoTo.Module.Core.Ndi;
using BravoTo.Module.Core.Pbx;
using BravoTo.Module.Core.Services;
using Serilog;
using BravoTo.Module.Core.Services.VideoLicense;
using BravoTo.Modules.GraphApiInterface.Models;
using BravoTo.Module.GraphApiInterface.Models;

namespace BravoTo.Module.Core.CollaborationTools.MicrosoftTeams.BotRegistration
{
    /// <summary>
    /// Each public method looks up registrations through the list, so the list is the only place
    /// where registrations are stored.
    /// </summary>
    public class TeamsBotRegistrationManager : IDisposable
    {
        /// <summary>
        /// Holds one slot, so it acts as an async mutex for AddOrUpdateRegistration,
        /// DisconnectAllBots and ConnectAllBots. SemaphoreSlim is not reentrant, so code that
        /// already holds it must not call one of these methods, or the second WaitAsync never
        /// returns.
        /// </summary>
        private readonly SemaphoreSlim _registrationsSemaphore = new SemaphoreSlim(1, 1);
        private readonly ILogger _logger;
        private readonly TeamsRoutes _routes;
        private readonly IClientVideoProvider _clientVideoProvider;
        /// <summary>
        /// Created and subscribed in the constructor. The PBX, license and NDI dependencies pass
        /// straight into it and are kept nowhere else in this class.
        /// </summary>
        private readonly TeamsBotRegistrationList _registrationHandler;

        /// <summary>
        /// Each of these events is raised only by the matching private On… handler, which passes on
        /// the list's event with the same arguments.
        /// </summary>
        public event Action<Guid> RegistrationUpdated;
        public event Action<Guid, int> TeamsCallConnectionEstablished;
        public event TeamsFunctionDelegates.TeamsVideoReceivedDelegate VideoReceived;
        public event TeamsFunctionDelegates.TeamsVideoKeyFrameNeededDelegate VideoKeyFrameNeeded;
        public event Action<Guid, int> CallAdded;
        public event Action<Guid, int, CallEndedReason> CallRemoved;

        public TeamsBotRegistrationManager(
            TeamsRoutes routes,
            IPbxClientsHandler pbx,
            IVideoLicenseState videoLicenseState,
            IClientVideoProvider clientVideoProvider,
            INdiStreamingService ndiService,
            ILogger logger)
        {
            _logger = logger;
            _routes = routes;
            _clientVideoProvider = clientVideoProvider;
            // From here on, every client video frame reaches OnClientVideo on the provider's
            // thread, without the semaphore.
            _clientVideoProvider.Video += OnClientVideo;
            _registrationHandler = new TeamsBotRegistrationList(pbx, videoLicenseState, ndiService, _logger);
            _registrationHandler.RegistrationUpdated += OnRegistrationUpdated;
            _registrationHandler.TeamsCallConnectionEstablished += OnTeamsCallConnectionEstablished;
            _registrationHandler.VideoReceived += OnVideoReceived;
            _registrationHandler.VideoKeyFrameNeeded += OnVideoKeyFrameNeeded;
            _registrationHandler.CallAdded += OnCallAdded;
            _registrationHandler.CallRemoved += OnCallRemoved;
        }

        /// <summary>
        /// Only detaches the handlers attached in the constructor. Registrations are neither
        /// terminated nor removed, and events the list raises after this call no longer reach this
        /// class's subscribers.
        /// </summary>
        public void Dispose()
        {
            _clientVideoProvider.Video -= OnClientVideo;
            _registrationHandler.RegistrationUpdated -= OnRegistrationUpdated;
            _registrationHandler.TeamsCallConnectionEstablished -= OnTeamsCallConnectionEstablished;
            _registrationHandler.VideoReceived -= OnVideoReceived;
            _registrationHandler.VideoKeyFrameNeeded -= OnVideoKeyFrameNeeded;
            _registrationHandler.CallAdded -= OnCallAdded;
            _registrationHandler.CallRemoved -= OnCallRemoved;
        }

        /// <summary>
        /// Add or update a bot registration.
        /// </summary>
        public async Task<UpdateMsTeamsBotResult> AddOrUpdateRegistration(TeamsBotRegistrationSettings registrationSettings, MsTeamsConfig connectionSettings, bool connectBot)
        {
            // The caller never sees this initial value. Success returns early, failure overwrites
            // it, and an exception from validation or AddOrUpdate propagates after the finally has
            // released the semaphore.
            var result = new UpdateMsTeamsBotResult();

            // Synchronize
            await _registrationsSemaphore.WaitAsync();
            try
            {
                // Select is deferred, so the settings are read when the validator enumerates them,
                // while the semaphore is still held. If the registration already exists, the
                // sequence includes its current settings.
                var existingSettings = _registrationHandler.GetRegistrations().Select(r => r.GetSettings());
                var errorCode = TeamsValidationHelper.ValidateBotRegistrationSettings(registrationSettings, existingSettings);
                if (errorCode == UpdateMsTeamsBotErrorCode.NO_ERROR)
                {
                    // Awaited while holding the semaphore, so a second add/update or a
                    // connect/disconnect-all pass waits until this one finishes. connectBot is
                    // passed through unchanged.
                    await _registrationHandler.AddOrUpdate(registrationSettings, connectionSettings, _routes, connectBot);
                    result = new UpdateMsTeamsBotResult { Success = true };
                    return result;
                }

                result = new UpdateMsTeamsBotResult { Success = false, ErrorCode = errorCode };
                // The null-conditional chain keeps the log call from throwing when the settings or
                // their DeviceSpec are null.
                _logger.Warning("Update MS Teams bot settings of device {DeviceName} studio {Studio}: {Result}",
                    registrationSettings?.DeviceSpec?.Name, registrationSettings?.DeviceSpec?.Studio, result);
            }
            finally
            {
                // Releasing in finally keeps a throwing validator or AddOrUpdate from blocking all
                // later semaphore users forever.
                _registrationsSemaphore.Release();
            }

            return result;
        }

        /// <summary>
        /// Remove the MS Teams connector with the specified registration id.
        /// </summary>
        public async Task RemoveBotRegistration(Guid registrationId)
        {
            // Delegates directly without taking the semaphore, so it can run at the same time as
            // an add/update or connect/disconnect pass.
            await _registrationHandler.Remove(registrationId);
        }

        /// <summary>
        /// Remove all MS Teams connectors.
        /// </summary>
        public async Task RemoveAllBotRegistrations()
        {
            await _registrationHandler.RemoveAll();
        }

        /// <summary>
        /// Update the global MS Teams bot configuration.<br/>
        /// </summary>
        /// <param name="connectionSettings">General MS Teams connection settings.</param>
        /// <param name="connectBots">Whether to disconnect and connect affected bots.</param>
        public async Task UpdateGlobalConfig(MsTeamsConfig connectionSettings, bool connectBots)
        {
            // Steps run in order: every registration is terminated, the list receives the new
            // config, then all bots are initialized only if connectBots is true. With false, the
            // bots stay disconnected after the call. Each helper takes and releases the semaphore
            // on its own, so an AddOrUpdateRegistration can run between the steps.
            await DisconnectAllBots();
            _registrationHandler.UpdateGlobalConfig(connectionSettings);
            if (connectBots)
            {
                await ConnectAllBots();
            }
        }

        /// <summary>
        /// Processes a call request intended for a Teams bot registration with the specified id
        /// and return the corresponding response for the http server to send back.
        /// </summary>
        public async Task<HttpResponseMessage> ProcessCallRequest(HttpRequestMessage request, string appId)
        {
            // Two lookups are needed: the app id maps to a registration id, and that id maps to
            // the registration. If either fails, for example with an unknown app id, the request
            // is logged and answered with 404 without reaching any bot.
            if (_registrationHandler.TryGetRegistrationId(appId, out var registrationId) &&
                _registrationHandler.TryGetRegistration(registrationId, out var registration))
            {
                return await registration.ProcessIncomingTeamsCallRequest(request);
            }

            _logger.Information("Unable to process incoming call request with app-id {AppId}", appId);
            return new HttpResponseMessage(HttpStatusCode.NotFound);
        }

        /// <summary>
        /// Join an existing Teams meeting.
        /// </summary>
        /// <param name="registrationId">Id of registration to use for bot</param>
        /// <param name="accountIndex">Account index in range 1..n </param>
        /// <param name="meetingId">Meeting Id</param>
        /// <param name="joinUrl">Join URL of meeting</param>
        /// <param name="subject">Subject of meeting</param>
        public async Task<bool> JoinMeeting(Guid registrationId, int accountIndex, string meetingId, string joinUrl, string subject)
        {
            // Returns false for an unknown registration id. Otherwise the registration's own join
            // result is returned.
            if (_registrationHandler.TryGetRegistration(registrationId, out var registration))
            {
                return await registration.JoinMeeting(accountIndex, meetingId, joinUrl, subject);
            }

            return false;
        }

        /// <summary>
        /// Ends the call on the account of the specified Teams bot registration.
        /// </summary>
        public bool EndCall(Guid registrationId, int accountIndex)
        {
            // The && short-circuits, so EndCall is never called on a missing registration and the
            // result is false.
            return _registrationHandler.TryGetRegistration(registrationId, out var registration) && registration.EndCall(accountIndex);
        }

        /// <summary>
        /// Requests a video key frame from the specified Teams bot registration.
        /// </summary>
        /// <param name="registrationId">Id of Teams bot registration</param>
        /// <param name="accountIndex">Account index</param>
        public void RequestTeamsVideoKeyFrame(Guid registrationId, int accountIndex)
        {
            // An unknown registration id is ignored silently, with no log and no exception.
            if (_registrationHandler.TryGetRegistration(registrationId, out var registration))
            {
                registration.RequestVideoKeyFrame(accountIndex);
            }
        }

        /// <summary>
        /// Get all registration settings.
        /// </summary>
        public IEnumerable<TeamsBotRegistrationSettings> GetRegistrationSettings()
        {
            // Ids are collected first, and each one is then resolved again through the Guid
            // overload. If an id's registration is no longer found at that point, null is added to
            // the result.
            var registrationIds = _registrationHandler.GetRegistrations().Select(r => r.GetSettings().RegistrationId);
            var settings = new List<TeamsBotRegistrationSettings>();
            foreach (var registrationId in registrationIds)
            {
                settings.Add(GetRegistrationSettings(registrationId));
            }

            return settings;
        }

        /// <summary>
        /// Get the registration settings of the specified MS Teams bot registration.
        /// </summary>
        public TeamsBotRegistrationSettings GetRegistrationSettings(string deviceName, int studio)
        {
            // The device name and studio pair selects at most one registration id. Null is
            // returned when none matches.
            if (_registrationHandler.TryGetRegistrationId(deviceName, studio, out Guid registrationId))
            {
                return GetRegistrationSettings(registrationId);
            }

            return null;
        }

        /// <summary>
        /// Get the registration settings of the specified MS Teams bot registration.
        /// </summary>
        public TeamsBotRegistrationSettings GetRegistrationSettings(Guid registrationId)
        {
            if (_registrationHandler.TryGetRegistration(registrationId, out var registration))
            {
                return registration.GetSettings();
            }

            return null;
        }

        /// <summary>
        /// Get infos about the specified MS Teams bot registration.
        /// </summary>
        public TeamsBotRegistrationInfo GetRegistrationInfo(Guid registrationId)
        {
            if (_registrationHandler.TryGetRegistration(registrationId, out var registration))
            {
                var registrationSettings = registration.GetSettings();
                // The array sizes come from the hybrid device type. An unknown type gives 0, so
                // all three arrays are empty.
                var availableLines = GetAvailableLinesOfHybridDevice(registrationSettings.DeviceSpec.Type);
                var registeredAccounts = new bool[availableLines];
                var currentCalls = new bool[availableLines];
                var receivingVideoLines = new bool[availableLines];
                var registeredAccountIndices = registration.GetRegisteredAccountIndices();
                var currentCallIndices = registration.GetCurrentCallAccountIndices();
                for (int lineNr = 0; lineNr < availableLines; lineNr++)
                {
                    // Account indices are 1-based and array slots are 0-based, hence lineNr + 1.
                    // Example: 4 lines with registered indices {1, 3} gives [true, false, true,
                    // false]. An index above the line count does not appear.
                    registeredAccounts[lineNr] = registeredAccountIndices.Contains(lineNr + 1);
                    currentCalls[lineNr] = currentCallIndices.Contains(lineNr + 1);
                }

                // ConnectState is read here, after the account and call indices, so it reflects
                // the state at the end of the method.
                return new TeamsBotRegistrationInfo
                {
                    ConnectState = registration.ConnectState,
                    RegisteredAccounts = registeredAccounts,
                    CurrentCalls = currentCalls,
                    ReceivingVideoLines = receivingVideoLines,
                    Device = registrationSettings.DeviceSpec,
                    Name = registrationSettings.Name,
                    Email = registrationSettings.TeamsUserMail,
                    RegistrationId = registrationId
                };
            }

            return null;
        }

        /// <summary>
        /// Get a list of account infos (bot registration <-> Teams account association).
        /// </summary>
        public IEnumerable<AccountInfo> GetAccountInfos()
        {
            // The three overloads differ only in how registrations are filtered: all of them, by
            // device name, or by device name and studio. The private helper flattens the result.
            var botRegs = _registrationHandler.GetRegistrations();
            return GetAccountInfos(botRegs);
        }

        /// <summary>
        /// Get a list of account infos (bot registration <-> Teams account association).
        /// </summary>
        public IEnumerable<AccountInfo> GetAccountInfos(string deviceName)
        {
            var botRegs = _registrationHandler.GetRegistrations(deviceName);
            return GetAccountInfos(botRegs);
        }

        /// <summary>
        /// Get a list of account infos (bot registration <-> Teams account association).
        /// </summary>
        public IEnumerable<AccountInfo> GetAccountInfos(string deviceName, int studio)
        {
            var botRegs = _registrationHandler.GetRegistrations(deviceName, studio);
            return GetAccountInfos(botRegs);
        }

        /// <summary>
        /// Get a list of Teams call infos.
        /// </summary>
        public IEnumerable<CollaborationServerCallInfo> GetCallInfos()
        {
            // Same filtering as the GetAccountInfos overloads, but collects call infos instead.
            var botRegs = _registrationHandler.GetRegistrations();
            return GetCallInfos(botRegs);
        }

        /// <summary>
        /// Get a list of Teams call infos.
        /// </summary>
        public IEnumerable<CollaborationServerCallInfo> GetCallInfos(string deviceName)
        {
            var botRegs = _registrationHandler.GetRegistrations(deviceName);
            return GetCallInfos(botRegs);
        }

        /// <summary>
        /// Get a list of Teams call infos.
        /// </summary>
        public IEnumerable<CollaborationServerCallInfo> GetCallInfos(string deviceName, int studio)
        {
            var botRegs = _registrationHandler.GetRegistrations(deviceName, studio);
            return GetCallInfos(botRegs);
        }

        /// <summary>
        /// Get a list of Teams users matching the specified search parameters.
        /// </summary>
        /// <param name="registrationId">Id of bot registration to use</param>
        /// <param name="searchParams">Parameters to filter the result</param>
        /// <returns>List of users</returns>
        public async Task<IEnumerable<MsUser>> GetUsers(Guid registrationId, TeamsUserSearchParameters searchParams)
        {
            if (_registrationHandler.TryGetRegistration(registrationId, out var registration))
            {
                return await registration.GetUsers(searchParams);
            }

            // An unknown registration gives an empty list rather than null, so callers can
            // enumerate the result directly.
            return new List<MsUser>();
        }

        /// <summary>
        /// Get a list of Teams meetings matching the specified search parameters.
        /// </summary>
        /// <param name="registrationId">Id of bot registration to use</param>
        /// <param name="searchParams">Parameters to filter the result</param>
        /// <returns>List of Teams meetings</returns>
        public async Task<IEnumerable<MsOnlineMeeting>> GetMeetings(Guid registrationId, TeamsMeetingSearchParameters searchParams)
        {
            if (_registrationHandler.TryGetRegistration(registrationId, out var registration))
            {
                return await registration.GetMeetings(searchParams);
            }

            // As with GetUsers, an unknown registration gives an empty list rather than null.
            return new List<MsOnlineMeeting>();
        }

        /// <summary>
        /// Get a Teams meeting with the specified id.
        /// </summary>
        /// <param name="registrationId">Id of bot registration to use</param>
        /// <param name="meetingId">Id of meeting</param>
        /// <returns>The requested meeting, or null if not found</returns>
        public async Task<MsOnlineMeeting> GetMeeting(Guid registrationId, string meetingId)
        {
            if (_registrationHandler.TryGetRegistration(registrationId, out var registration))
            {
                return await registration.GetMeeting(meetingId);
            }

            // Null covers an unknown registration as well as a meeting the registration does not
            // find.
            return null;
        }

        /// <summary>
        /// Test whether the graph API can be accessed with the credentials in the bot registration with the specified id.
        /// </summary>
        public async Task<GraphApiAccessTestResult> TestGraphApiAccess(Guid registrationId)
        {
            if (_registrationHandler.TryGetRegistration(registrationId, out var registration))
            {
                return await registration.TestGraphApiAccess();
            }

            // An unknown id is reported as a failed test with a global message instead of an
            // exception.
            return new GraphApiAccessTestResult { Success = false, GlobalErrorMessage = "Bot not found" };
        }
        /// <summary>
        /// Get summarized statistics of all active bots.
        /// </summary>
        public MediaStatistics GetMediaStats()
        {
            // Counters start at zero, so with no registrations, or with none returning stats, the
            // summary is all zeros.
            var summary = new MediaStatistics
            {
                AudioStatistics = new CommonMediaStatistics(),
                VideoStatistics = new CommonMediaStatistics()
            };

            foreach (var registration in _registrationHandler.GetRegistrations())
            {
                var stats = registration.GetStats();
                // A registration without stats is skipped. The others are added field by field, so
                // two bots at 1000 and 500 inbound bits per second give 1500.
                if (stats != null)
                {
                    summary.AudioStatistics.PacketsReceived += stats.AudioStatistics.PacketsReceived;
                    summary.AudioStatistics.PacketsSent += stats.AudioStatistics.PacketsSent;
                    summary.AudioStatistics.InboundBitRatePerSecond += stats.AudioStatistics.InboundBitRatePerSecond;
                    summary.AudioStatistics.OutboundBitRatePerSecond += stats.AudioStatistics.OutboundBitRatePerSecond;
                    summary.VideoStatistics.PacketsReceived += stats.VideoStatistics.PacketsReceived;
                    summary.VideoStatistics.PacketsSent += stats.VideoStatistics.PacketsSent;
                    summary.VideoStatistics.InboundBitRatePerSecond += stats.VideoStatistics.InboundBitRatePerSecond;
                    summary.VideoStatistics.OutboundBitRatePerSecond += stats.VideoStatistics.OutboundBitRatePerSecond;
                }
            }

            return summary;
        }

        /// <summary>
        /// Get session statistics for audio incoming via the specified device/account.
        /// </summary>
        public MsTeamsAudioStatistics GetAudioStats(string deviceName, int accountIndex)
        {
            // The lookup is by device name and account index without a studio. It picks the
            // registration that has an active call on that account. Null is returned when no such
            // call exists.
            if (_registrationHandler.TryGetRegistrationIdWithActiveCall(deviceName, accountIndex, out var registrationId) &&
                _registrationHandler.TryGetRegistration(registrationId, out var registration))
            {
                return registration.GetAudioStats(accountIndex);
            }

            return null;
        }

        /// <summary>
        /// Get session statistics for video incoming via the specified device/account.
        /// </summary>
        public MsTeamsVideoStatistics GetVideoStats(string deviceName, int accountIndex)
        {
            // Same selection as GetAudioStats, but returns the video session statistics.
            if (_registrationHandler.TryGetRegistrationIdWithActiveCall(deviceName, accountIndex, out var registrationId) &&
                _registrationHandler.TryGetRegistration(registrationId, out var registration))
            {
                return registration.GetVideoStats(accountIndex);
            }

            return null;
        }

        /// <summary>
        /// Reads the line count from the static hybrid device table. An unlisted device type
        /// returns 0.
        /// </summary>
        private static int GetAvailableLinesOfHybridDevice(HybridDeviceType hybridDeviceType)
        {
            if (HybridConstants.HybridDevices.TryGetValue(hybridDeviceType, out var hybridDevice))
            {
                return hybridDevice.LineCount;
            }

            return 0;
        }

        /// <summary>
        /// Registrations are terminated one after another, each awaited before the next starts, all
        /// under the semaphore.
        /// </summary>
        private async Task DisconnectAllBots()
        {
            // Synchronize
            await _registrationsSemaphore.WaitAsync();
            try
            {
                foreach (var registration in _registrationHandler.GetRegistrations())
                {
                    await registration.Terminate();
                }
            }
            finally
            {
                _registrationsSemaphore.Release();
            }
        }

        /// <summary>
        /// Bots are initialized one at a time under the semaphore. If one Initialize throws, the
        /// loop stops and later registrations stay uninitialized, while finally still releases the
        /// semaphore.
        /// </summary>
        private async Task ConnectAllBots()
        {
            // Synchronize
            await _registrationsSemaphore.WaitAsync();
            try
            {
                foreach (var registration in _registrationHandler.GetRegistrations())
                {
                    await registration.Initialize();
                }
            }
            finally
            {
                _registrationsSemaphore.Release();
            }
        }


        /// <summary>
        /// Concatenates the infos in registration order into a new list. No registrations give an
        /// empty list.
        /// </summary>
        private IEnumerable<AccountInfo> GetAccountInfos(IEnumerable<TeamsBotRegistration> registrations)
        {
            var accountInfos = new List<AccountInfo>();
            foreach (var registration in registrations)
            {
                accountInfos.AddRange(registration.GetAccountInfos());
            }

            return accountInfos;
        }

        /// <summary>
        /// Works like the account helper, concatenating each registration's call infos into a new
        /// list.
        /// </summary>
        private IEnumerable<CollaborationServerCallInfo> GetCallInfos(IEnumerable<TeamsBotRegistration> registrations)
        {
            var callInfos = new List<CollaborationServerCallInfo>();
            foreach (var registration in registrations)
            {
                callInfos.AddRange(registration.GetCallInfos());
            }

            return callInfos;
        }

        /// <summary>
        /// A frame is sent only if Teams supports its size, format and frame rate, and its device
        /// and studio resolve to an existing registration. Any frame failing a check is dropped
        /// without logging. The frame's account index chooses the call inside the registration.
        /// </summary>
        private void OnClientVideo(ClientVideoEventArgs e)
        {
            if (TeamsVideoFormatHelper.TryGetSupportedFormat(e.Video.Width, e.Video.Height, e.Video.Format, e.Video.Fps,
                    out var teamsFormat) &&
                _registrationHandler.TryGetRegistrationId(e.DeviceName, e.Studio, out var registrationId) &&
                _registrationHandler.TryGetRegistration(registrationId, out var registration))
            {
                registration.SendVideoToTeams(e.AccountIndex, e.Video.Data, e.Video.DataSize, teamsFormat, e.Video.TimeStamp);
            }
        }

        /// <summary>
        /// ?.Invoke reads the event field once, so having no subscribers, or one removed at the
        /// same moment, does not throw.
        /// </summary>
        private void OnRegistrationUpdated(Guid registrationId)
        {
            RegistrationUpdated?.Invoke(registrationId);
        }

        private void OnTeamsCallConnectionEstablished(Guid registrationId, int accountIndex)
        {
            TeamsCallConnectionEstablished?.Invoke(registrationId, accountIndex);
        }

        private void OnVideoReceived(CollaborationToolVideoReceivedEventArgs eventArgs)
        {
            VideoReceived?.Invoke(eventArgs);
        }

        private void OnVideoKeyFrameNeeded(TeamsVideoKeyFrameNeededEventArgs eventArgs)
        {
            VideoKeyFrameNeeded?.Invoke(eventArgs);
        }

        private void OnCallAdded(Guid registrationId, int accountIndex)
        {
            CallAdded?.Invoke(registrationId, accountIndex);
        }

        /// <summary>
        /// The end reason from the list is passed through unchanged with the registration id and
        /// account index.
        /// </summary>
        private void OnCallRemoved(Guid registrationId, int accountIndex, CallEndedReason reason)
        {
            CallRemoved?.Invoke(registrationId, accountIndex, reason);
        }
    }
}
