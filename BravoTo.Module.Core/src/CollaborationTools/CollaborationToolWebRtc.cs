/*
 * Adapts a WebRTC session manager to the ICollaborationTool contract for PBX-backed collaboration
 * calls. The constructor only stores dependencies. Initialize builds the WebRtcSessionManager and
 * hooks its connect-state event and the call engine's events, so any member that dereferences the
 * manager with the null-forgiving operator throws NullReferenceException until Initialize has run.
 * Call queries, SDP and ICE signalling, talkback, on-air and statistics calls go to the engine,
 * mostly keyed by a call id resolved from device name and PBX account index. Engine events are
 * re-raised, and call lifecycle events become event args built from the active call's session
 * info, while database session records go through a fresh data-access object per call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Serilog;
using BravoTo.Module.Core.Models;
using BravoTo.Module.Core.CollaborationTools.WebRtc;
using BravoTo.Module.Core.Pbx;
using BravoTo.Module.Core.ClientVideo;
using BravoTo.Module.Core.Models.EventArgs;
using BravoTo.Module.Core.CollaborationTools.WebRtc.DataAccess;
using BravoTo.Module.Core.Services.VideoLicense;
using BravoTo.Module.Core.Ndi;

namespace BravoTo.Module.Core.CollaborationTools
{
    public class CollaborationToolWebRtc : ICollaborationTool, IDisposable
    {
        private readonly ILogger _logger;
        private readonly IPbxClientsHandler _pbx;
        private readonly IVideoLicenseState _videoLicenseState;
        private readonly IClientVideoProvider _clientVideoProvider;
        private readonly INdiStreamingService _ndiService;
        /// <summary>
        /// Null until Initialize creates it; members that dereference it with ! assume Initialize
        /// was called first, and only Dispose checks it for null.
        /// </summary>
        private WebRtcSessionManager? _webRtc;

        /// <summary>
        /// Created in the constructor from the logger alone, so it is available before Initialize
        /// and does not depend on the session manager.
        /// </summary>
        public WebRtcInvitationSender InvitationSender { get; }

        #region Event handling

        /// <summary>
        /// CallAdded, CallRemoved and CallConnectionEstablished are raised from the engine's call
        /// events only when the call's session info can still be found; otherwise the engine event
        /// is dropped.
        /// </summary>
        public event CollaborationToolsFunctionDelegates.CollaborationServerCallUpdatedDelegate? CallAdded;
        public event CollaborationToolsFunctionDelegates.CollaborationServerCallRemovedDelegate? CallRemoved;
        public event CollaborationToolsFunctionDelegates.CollaborationServerCallUpdatedDelegate? CallConnectionEstablished;

        public event CollaborationToolsFunctionDelegates.CollaborationToolVideoReceivedDelegate? VideoReceived;
        public event CollaborationToolsFunctionDelegates.CollaborationToolVideoKeyFrameNeededDelegate? VideoKeyFrameNeeded;

        public event Action<WebRtcConnectState>? ConnectStateUpdated;
        /// <summary>
        /// The signalling events carry the call id first, then the SDP description or ICE candidate
        /// the engine produced, passed on unchanged.
        /// </summary>
        public event Action<string, SIPSorcery.Net.RTCSessionDescriptionInit>? WebRtcDescription;
        public event Action<string, SIPSorcery.Net.RTCIceCandidate>? WebRtcIceCandidate;
        public event Action<string>? WebRtcInitialized;
        /// <summary>
        /// Raised with the call id just before CallRemoved when a call ends, and only when that
        /// call's session info is found.
        /// </summary>
        public event Action<string>? HangUp;

        // On-Air Event
        public event Action<string, PelvoNia.Models.LineAudioStatus>? OnAirStateChanged;
        #endregion

        public CollaborationToolWebRtc(
            IPbxClientsHandler pbx,
            IVideoLicenseState videoLicenseState,
            IClientVideoProvider clientVideoProvider,
            INdiStreamingService ndiService,
            ILogger logger)
        {
            _logger = logger;
            _pbx = pbx;
            _videoLicenseState = videoLicenseState;
            _clientVideoProvider = clientVideoProvider;
            _ndiService = ndiService;
            InvitationSender = new WebRtcInvitationSender(_logger);
        }

        #region ICollaborationTool implementation

        /// <summary>
        /// Creates the session manager from the given settings and the stored dependencies, then
        /// attaches one handler per forwarded event; Dispose detaches exactly this set. This must
        /// run before any member that uses the call engine.
        /// </summary>
        public void Initialize(WebRtcSettings settings)
        {
            _webRtc = new WebRtcSessionManager(settings, _pbx, _videoLicenseState, _clientVideoProvider, _ndiService, _logger);
            _webRtc.ConnectStateUpdated += OnWebRtcConnectStateUpdated;

            _webRtc.CallEngine.WebRtcDescription += OnWebRtcDescription;
            _webRtc.CallEngine.WebRtcIceCandidate += OnWebRtcIceCandidate;
            _webRtc.CallEngine.CallAdded += OnCallAdded;
            _webRtc.CallEngine.CallConnectionEstablished += OnConnectionEstablished;
            _webRtc.CallEngine.CallRemoved += OnCallEnded;
            _webRtc.CallEngine.VideoReceived += OnVideoReceived;
            _webRtc.CallEngine.WebRtcInitialized += OnWebRtcInitialized;

            // OnAirStateChanged Event durchleiten
            _webRtc.CallEngine.OnAirStateChanged += OnOnAirStateChanged;
        }

        /// <summary>
        /// Removes the handlers that Initialize added; if Initialize never ran, nothing is attached
        /// and the method does nothing.
        /// </summary>
        public void Dispose()
        {
            if (_webRtc != null)
            {
                _webRtc.ConnectStateUpdated -= OnWebRtcConnectStateUpdated;
                _webRtc.CallEngine.WebRtcDescription -= OnWebRtcDescription;
                _webRtc.CallEngine.WebRtcIceCandidate -= OnWebRtcIceCandidate;
                _webRtc.CallEngine.CallAdded -= OnCallAdded;
                _webRtc.CallEngine.CallConnectionEstablished -= OnConnectionEstablished;
                _webRtc.CallEngine.CallRemoved -= OnCallEnded;
                _webRtc.CallEngine.VideoReceived -= OnVideoReceived;
                _webRtc.CallEngine.WebRtcInitialized -= OnWebRtcInitialized;
                _webRtc.CallEngine.OnAirStateChanged -= OnOnAirStateChanged;
            }
        }

        /// <summary>
        /// The call id is resolved first, and because &amp;&amp; short-circuits, the engine's
        /// IsCallActive is queried only when an id exists, so an unknown device and account pair
        /// gives false.
        /// </summary>
        public bool IsCallActive(string deviceName, int accountIndex)
        {
            return TryGetCallId(deviceName, accountIndex, out string callId) && _webRtc!.CallEngine.IsCallActive(callId);
        }

        /// <summary>
        /// Does nothing when no call id is mapped to the device and account.
        /// </summary>
        public void RequestVideoKeyFrame(string deviceName, int accountIndex)
        {
            if (TryGetCallId(deviceName, accountIndex, out string callId))
            {
                _webRtc!.CallEngine.RequestVideoKeyFrame(callId);
            }
        }

        public IEnumerable<HybridStudioInfo> GetRelevantDevices()
        {
            // Return empty list as WebRTC uses PBX accounts directly
            return new List<HybridStudioInfo>();
        }

        /// <summary>
        /// Builds accounts straight from the PBX client list, whether or not any WebRTC call
        /// exists; Select is deferred, so each client is mapped only when the result is enumerated.
        /// </summary>
        public IEnumerable<AccountInfo> GetAccounts()
        {
            return _pbx.GetClients().Select(ParseAccountInfos);
        }

        public IEnumerable<AccountInfo> GetAccounts(string deviceName)
        {
            // Device names are matched with string.Equals, which is ordinal and case-sensitive, so
            // "Studio" and "studio" count as different devices.
            return _pbx.GetClients().Where(c => c.DeviceName.Equals(deviceName)).Select(ParseAccountInfos);
        }

        public IEnumerable<AccountInfo> GetAccounts(string deviceName, int studio)
        {
            // A client is included only if its name matches and its AllStudios contains the
            // studio; for example, a client on device A with studios {1, 2} appears for (A, 2) but
            // not for (A, 3).
            return _pbx.GetClients().Where(c => c.DeviceName.Equals(deviceName) && c.AllStudios.Contains(studio)).Select(ParseAccountInfos);
        }

        public IEnumerable<CollaborationServerCallInfo> GetCalls()
        {
            return _webRtc!.CallEngine.GetCallInfos();
        }

        public IEnumerable<CollaborationServerCallInfo> GetCalls(string deviceName)
        {
            return _webRtc!.CallEngine.GetCallInfos(deviceName);
        }

        public IEnumerable<CollaborationServerCallInfo> GetCalls(string deviceName, int studio)
        {
            return _webRtc!.CallEngine.GetCallInfos(deviceName, studio);
        }

        public bool SetRemoteQuality(string deviceName, int accountIndex, byte remoteQualityBits)
        {
            return _webRtc!.CallEngine.SetRemoteQuality(deviceName, accountIndex, remoteQualityBits);
        }

        /// <summary>
        /// A true result only means a call id was found and EndCall was issued; false means no call
        /// was mapped to this device and account.
        /// </summary>
        public bool EndCall(string deviceName, int accountIndex)
        {
            var callId = _webRtc!.CallEngine.GetCallId(deviceName, accountIndex);
            if (!string.IsNullOrEmpty(callId))
            {
                _webRtc.CallEngine.EndCall(callId);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Reset and Terminate both end all calls synchronously on the engine and return an already
        /// completed task.
        /// </summary>
        public Task Reset()
        {
            _webRtc!.CallEngine.EndAllCalls();
            return Task.CompletedTask;
        }

        public Task Terminate()
        {
            _webRtc!.CallEngine.EndAllCalls();
            return Task.CompletedTask;
        }

        #region Session info access

        public async Task<WebRtcSessionInfo?> GetSessionInfo(string id, string dbConnectionString)
        {
            // Each session-info method builds its own WebRtcDataAccess from the supplied
            // connection string, so these database calls never touch the session manager and work
            // even before Initialize.
            var dao = new WebRtcDataAccess(dbConnectionString, _logger);
            return await dao.GetWebRtcEntry(id);
        }

        public async Task<IEnumerable<WebRtcSessionInfo>> GetSessionInfos(string dbConnectionString)
        {
            var dao = new WebRtcDataAccess(dbConnectionString, _logger);
            return await dao.GetWebRtcEntries();
        }

        public async Task<WebRtcSessionInfo?> CreateSessionInfo(string dbConnectionString, WebRtcSessionInfo sessionInfo)
        {
            var dao = new WebRtcDataAccess(dbConnectionString, _logger);
            return await dao.CreateWebRtcEntry(sessionInfo);
        }

        public async Task<WebRtcSessionInfo?> UpdateSessionInfo(string dbConnectionString, string id, WebRtcSessionInfo sessionInfo)
        {
            var dao = new WebRtcDataAccess(dbConnectionString, _logger);
            return await dao.UpdateWebRtcEntry(id, sessionInfo);
        }

        public async Task<bool> DeleteSessionInfo(string dbConnectionString, string id)
        {
            var dao = new WebRtcDataAccess(dbConnectionString, _logger);
            return await dao.DeleteWebRtcEntry(id);
        }

        /// <summary>
        /// Unlike the database methods, this reads the engine's active calls, so it requires
        /// Initialize.
        /// </summary>
        public WebRtcSessionInfo? GetSessionInfoOfActiveCall(string callId)
        {
            return _webRtc!.CallEngine.GetSessionInfoOfActiveCall(callId);
        }

        public bool IsAnyCallActive(string webRtcSessionId)
        {
            return _webRtc!.CallEngine.IsAnyCallActive(webRtcSessionId);
        }

        #endregion

        #region Worker specific

        /// <summary>
        /// Awaits the engine's CreateNewConnection and returns its result string unchanged; the
        /// per-call methods below take a call id.
        /// </summary>
        public async Task<string> StartCall(WebRtcSessionInfo sessionInfo, WebRtcClientSettingsInfo clientSettings, string? clientInfo = null)
        {
            return await _webRtc!.CallEngine.CreateNewConnection(sessionInfo, clientSettings, clientInfo);
        }

        /// <summary>
        /// Ends a call by its id directly, unlike the overload that first resolves the id from
        /// device name and account index.
        /// </summary>
        public void EndCall(string callId)
        {
            _webRtc!.CallEngine.EndCall(callId);
        }

        public WebRtcSettings GetSettings()
        {
            return _webRtc!.GetSettings();
        }

        /// <summary>
        /// SettingsChanged is raised only after the manager's SetSettings has returned.
        /// </summary>
        public void SetSettings(WebRtcSettings settings)
        {
            _webRtc!.SetSettings(settings);
            SettingsChanged?.Invoke();
        }

        /// <summary>
        /// Returns an empty string instead of null when no call is mapped, because the out value
        /// comes straight from the engine and the ?? covers a null id.
        /// </summary>
        public string GetWebRtcCallId(string deviceName, int accountIndex)
        {
            TryGetCallId(deviceName, accountIndex, out string callId);
            return callId ?? "";
        }

        /// <summary>
        /// Hands a remote SDP description for an existing call to the engine and awaits it;
        /// descriptions the engine produces come back through the WebRtcDescription event instead.
        /// </summary>
        public async Task SetWebRtcDescription(string callId, SIPSorcery.Net.RTCSessionDescriptionInit description)
        {
            await _webRtc!.CallEngine.SetWebRtcDescription(callId, description);
        }

        public void SetWebRtcIceCandidate(string callId, SIPSorcery.Net.RTCIceCandidateInit candidate)
        {
            // Incoming remote ICE candidates go in here as RTCIceCandidateInit, while the engine's
            // own candidates leave through the WebRtcIceCandidate event.
            _webRtc!.CallEngine.SetWebRtcIceCandidate(callId, candidate);
        }

        public void SetDualChannelIndex(string callId, int channelIndex)
        {
            _webRtc!.CallEngine.SetDualChannelAudioIndex(callId, channelIndex);
        }

        /// <summary>
        /// Talkback index, slider value and channel are forwarded per call id to the engine, with
        /// no range checks in this class.
        /// </summary>
        public void SetTalkback(string callId, int talkbackIndex)
        {
            _webRtc!.CallEngine.SetTalkback(callId, talkbackIndex);
        }

        public int GetTalkback(string callId)
        {
            return _webRtc!.CallEngine.GetTalkback(callId);
        }

        public void SetTalkbackSlider(string callId, int talkbackSlider)
        {
            _webRtc!.CallEngine.SetTalkbackSlider(callId, talkbackSlider);
        }

        public int GetTalkbackSlider(string callId)
        {
            return _webRtc!.CallEngine.GetTalkbackSlider(callId);
        }

        public int GetTalkbackChannel(string callId)
        {
            return _webRtc!.CallEngine.GetTalkbackChannel(callId);
        }

        // On-Air State abrufen
        public PelvoNia.Models.LineAudioStatus GetOnAirState(string callId)
        {
            return _webRtc!.CallEngine.GetOnAirState(callId);
        }
        #endregion

        #region Settings

        public WebRtcConfigInfo GetConfigInfo()
        {
            return _webRtc!.GetConfigInfo();
        }

        /// <summary>
        /// Raised only from SetSettings and carries no arguments, so handlers must call GetSettings
        /// to read the new values.
        /// </summary>
        public event Action? SettingsChanged;
        #endregion

        #endregion

        #region Statistics

        /// <summary>
        /// Aggregate media statistics take no key, whereas the audio and video statistics are
        /// looked up by device name and account index; all three require Initialize.
        /// </summary>
        public MediaStatistics GetMediaStatistics()
        {
            return _webRtc!.CallEngine.GetMediaStatistics();
        }

        public AudioStatistics? GetAudioStatistics(string deviceName, int accountIndex)
        {
            return _webRtc!.CallEngine.GetAudioStatistics(deviceName, accountIndex);
        }

        public VideoStatistics? GetVideoStatistics(string deviceName, int accountIndex)
        {
            return _webRtc!.CallEngine.GetVideoStatistics(deviceName, accountIndex);
        }

        #endregion

        #region Utils

        /// <summary>
        /// Treats both null and empty as no call, so a true result always comes with a non-empty
        /// id.
        /// </summary>
        private bool TryGetCallId(string deviceName, int accountIndex, out string callId)
        {
            callId = _webRtc!.CallEngine.GetCallId(deviceName, accountIndex);
            return !string.IsNullOrEmpty(callId);
        }

        /// <summary>
        /// Maps a PBX client to AccountInfo from its account index, device name and studio list;
        /// all three GetAccounts overloads use it.
        /// </summary>
        private static AccountInfo ParseAccountInfos(GarvidexTHPbx.Client.IPbxClient pbxClient)
        {
            return new AccountInfo
            {
                AccountIndex = pbxClient.AccountIndex,
                DeviceName = pbxClient.DeviceName,
                Studios = pbxClient.AllStudios
            };
        }

        #endregion

        #region Event handlers

        /// <summary>
        /// These handlers are plain relays: each engine event is re-raised on this tool with the
        /// same arguments.
        /// </summary>
        private void OnWebRtcConnectStateUpdated(WebRtcConnectState connectState)
        {
            ConnectStateUpdated?.Invoke(connectState);
        }

        private void OnWebRtcDescription(string callId, SIPSorcery.Net.RTCSessionDescriptionInit offer)
        {
            WebRtcDescription?.Invoke(callId, offer);
        }

        private void OnWebRtcIceCandidate(string callId, SIPSorcery.Net.RTCIceCandidate candidate)
        {
            WebRtcIceCandidate?.Invoke(callId, candidate);
        }

        /// <summary>
        /// Looks up the session to fill in device name and studio; a session without a Device
        /// yields an empty name and studio 0, and a missing session drops the event entirely.
        /// </summary>
        private void OnCallAdded(string callId, int accountIndex)
        {
            var sessionInfo = _webRtc!.CallEngine.GetSessionInfoOfActiveCall(callId);
            if (sessionInfo == null) return;

            var callInfo = new CollaborationServerCallUpdatedEventArgs
            {
                HybridDeviceName = sessionInfo.Device?.Name ?? "",
                PbxAccountIndex = accountIndex,
                Studio = sessionInfo.Device?.Studio ?? 0
            };

            CallAdded?.Invoke(callInfo);
        }

        private void OnConnectionEstablished(string callId, int accountIndex)
        {
            var sessionInfo = _webRtc!.CallEngine.GetSessionInfoOfActiveCall(callId);
            if (sessionInfo == null) return;

            var callInfo = new CollaborationServerCallUpdatedEventArgs
            {
                HybridDeviceName = sessionInfo.Device?.Name ?? "",
                PbxAccountIndex = accountIndex,
                Studio = sessionInfo.Device?.Studio ?? 0
            };

            CallConnectionEstablished?.Invoke(callInfo);
        }

        /// <summary>
        /// The session is read before anything is raised: HangUp fires with the call id first, then
        /// CallRemoved with the end reason, and neither fires when the session is no longer found.
        /// </summary>
        private void OnCallEnded(string callId, int accountIndex, CallEndedReason reason)
        {
            var sessionInfo = _webRtc!.CallEngine.GetSessionInfoOfActiveCall(callId);
            if (sessionInfo == null) return;

            var callInfo = new CollaborationServerCallRemovedEventArgs
            {
                HybridDeviceName = sessionInfo.Device?.Name ?? "",
                PbxAccountIndex = accountIndex,
                Studio = sessionInfo.Device?.Studio ?? 0,
                Reason = reason
            };

            HangUp?.Invoke(callId);
            CallRemoved?.Invoke(callInfo);
        }

        private void OnVideoReceived(CollaborationToolVideoReceivedEventArgs e)
        {
            VideoReceived?.Invoke(e);
        }

        private void OnWebRtcInitialized(string callId)
        {
            WebRtcInitialized?.Invoke(callId);
        }

        // OnAirStateChanged Event durchleiten
        private void OnOnAirStateChanged(string callId, PelvoNia.Models.LineAudioStatus onAirState)
        {
            OnAirStateChanged?.Invoke(callId, onAirState);
        }

        #endregion
    }
}
