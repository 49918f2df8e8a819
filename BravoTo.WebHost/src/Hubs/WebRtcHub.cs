/*
 * Runs the guest side of a WebRTC call over SignalR. JoinCall decrypts the link id into a link, a
 * hybrid device and a studio, and loads the session from that device's database. It then rejects
 * single-use links already in use and calls StartCall. StartCall runs the engine's StartCall while
 * a temporary WebRtcInitialized handler binds the connection to the new call id in
 * WebRtcConnectionManager. The later methods look up that call id by connection id through
 * TryGetCall, forward SDP, ICE, channel and talkback changes, and do nothing when the connection
 * has no call.
 */
using BravoTo.Module.Core.App;
using BravoTo.Module.Core.Models;
using BravoTo.WebHost.Models;
using BravoTo.WebHost.Services;
using BravoTo.WebHost.Services.Configuator;
using Microsoft.AspNetCore.SignalR;
using Serilog;
using SIPSorcery.Net;

namespace BravoTo.WebHost.Hubs
{
    /// <summary>
    /// Hub of the WebRTC guest page. The guest joins with the encrypted link id, then exchanges SDP and
    /// ICE candidates; the server answers through WebRtcConnectionManager (Description, IceCandidate,
    /// Connected, OnAirStateChanged, CallCreated, HangUp).
    /// </summary>
    public class WebRtcHub : Hub
    {
        private readonly CollaborationServer _collaborationServer;
        private readonly ICollaborationServerConfiguration _configuration;
        private readonly WebRtcConnectionManager _connectionManager;
        private readonly IWebRtcLinkEncryptionService _linkEncryptionService;
        private readonly ILogger _logger;

        public WebRtcHub(CollaborationServer collaborationServer, ICollaborationServerConfiguration configuration, WebRtcConnectionManager connectionManager,
            IWebRtcLinkEncryptionService linkEncryptionService, ILogger logger)
        {
            _collaborationServer = collaborationServer;
            _configuration = configuration;
            _connectionManager = connectionManager;
            _linkEncryptionService = linkEncryptionService;
            // Tags every entry this hub logs with the WEBRTC log context.
            _logger = logger.ForContext("context", LogContext.WEBRTC);
        }

        /// <summary>
        /// Starts the call of the link; on failure the caller gets "HangUp" with the reason.
        /// </summary>
        public async Task JoinCall(string id, string clientInfo)
        {
            // Each failed check sends exactly one HangUp with its own reason and stops, so the
            // guest page can show why the join failed.
            if (!_linkEncryptionService.TryDecryptLinkId(id, out string linkId, out string hybridDeviceId, out int studio))
            {
                await HangUp(WebRtcHangUpReason.IncorrectLinkFormat);
                return;
            }

            if (!_collaborationServer.CollaborationTools.TryGetWebRtc(out var webRtc))
            {
                await HangUp(WebRtcHangUpReason.WebRtcNotAvailable);
                return;
            }

            var dbConnection = await _configuration.GetHybridDatabaseConnection(hybridDeviceId, studio);
            // The connection string is built from the device's configured SQL settings. A device
            // with no database connection ends up as LinkNotFound, the same as a link with no
            // session.
            var session = dbConnection == null ? null : await webRtc.GetSessionInfo(linkId,
                $"Server={dbConnection.SqlServer};Database={dbConnection.SqlDatabase};User Id={dbConnection.SqlUser};Password={dbConnection.SqlPassword};");
            if (session == null)
            {
                await HangUp(WebRtcHangUpReason.LinkNotFound);
                return;
            }

            // Only links that forbid multiple connections are checked. They are refused when this
            // server already maps a guest to the link or when the engine reports an active call
            // for it.
            if (!session.AllowMultipleConnections && (_connectionManager.AnyConnectionWithlink(linkId) || webRtc.IsAnyCallActive(linkId)))
            {
                await HangUp(WebRtcHangUpReason.CallAlreadyActive);
                return;
            }

            // When the device has no client settings, a default WebRtcClientSettingsInfo is used
            // instead.
            var clientSettings = (await _configuration.GetWebRtcClientSettings(hybridDeviceId, studio))?.WebRtcClientSettings ?? new WebRtcClientSettingsInfo();
            string callId = await StartCall(_collaborationServer, _connectionManager, Context.ConnectionId, Clients.Caller, session, clientSettings, clientInfo);
            // A null call id means StartCall has already sent the guest a HangUp.
            if (callId != null)
                _logger.Debug("WebRTC guest {ConnectionId} joined link {LinkId} with call {CallId}.", Context.ConnectionId, linkId, callId);
        }

        /// <summary>
        /// Starts the call of the link's session for the guest's connection. The engine creates the call and then
        /// waits for the line to answer, so the connection is joined to the call as soon as it is created: CallCreated,
        /// Description and an early HangUp reach the guest. Returns null when the guest got "HangUp" instead.
        /// </summary>
        public static async Task<string> StartCall(CollaborationServer collaborationServer, WebRtcConnectionManager connectionManager, string connectionId,
            IClientProxy caller, WebRtcSessionInfo session, WebRtcClientSettingsInfo clientSettings, string clientInfo)
        {
            if (!collaborationServer.CollaborationTools.TryGetWebRtc(out var webRtc))
            {
                await caller.SendAsync("HangUp", WebRtcHangUpReason.WebRtcNotAvailable);
                return null;
            }

            // The event fires for every call created while the handler is subscribed. The
            // ReferenceEquals check binds this connection only to the call whose active session is
            // this exact session object.
            void OnWebRtcInitialized(string newCallId)
            {
                if (ReferenceEquals(webRtc.GetSessionInfoOfActiveCall(newCallId), session))
                    connectionManager.AddClient(connectionId, session.Id, newCallId);
            }

            // The handler is subscribed before StartCall, because the event is raised while the
            // call is being started. The finally block removes it even if StartCall throws.
            collaborationServer.CollaborationTools.WebRtcInitialized += OnWebRtcInitialized;
            string callId;
            try
            {
                callId = await webRtc.StartCall(session, clientSettings, clientInfo);
            }
            finally
            {
                collaborationServer.CollaborationTools.WebRtcInitialized -= OnWebRtcInitialized;
            }

            // The handler may already have bound the connection, so the mapping is removed before
            // reporting the failure.
            if (string.IsNullOrEmpty(callId))
            {
                connectionManager.RemoveClient(connectionId);
                await caller.SendAsync("HangUp", WebRtcHangUpReason.UnableToStartCall);
                return null;
            }
            // A call that found no free line ends before it has an account, so the connection manager cannot match
            // its CallRemoved to the guest.
            if (webRtc.GetSessionInfoOfActiveCall(callId) == null && connectionManager.RemoveClient(connectionId))
            {
                // This is sent only when RemoveClient actually removed a mapping; otherwise the
                // call id is returned as usual.
                await caller.SendAsync("HangUp", WebRtcHangUpReason.NoPbxClientAvailable);
                return null;
            }
            return callId;
        }

        public async Task SetDescription(string type, string sdp)
        {
            // The SDP type is parsed ignoring case. The message is ignored when the connection has
            // no call or the type does not parse.
            if (TryGetCall(out var webRtc, out string callId) && Enum.TryParse(type, true, out RTCSdpType sdpType))
                await webRtc.SetWebRtcDescription(callId, new RTCSessionDescriptionInit { type = sdpType, sdp = sdp });
        }

        public void AddIceCandidate(RTCIceCandidateInit candidate)
        {
            // A null candidate, or a connection without a call, is ignored.
            if (candidate != null && TryGetCall(out var webRtc, out string callId))
                webRtc.SetWebRtcIceCandidate(callId, candidate);
        }

        public void SetDualChannelIndex(int channelIndex)
        {
            if (TryGetCall(out var webRtc, out string callId))
                webRtc.SetDualChannelIndex(callId, channelIndex);
        }

        public void SetTalkback(int talkbackIndex)
        {
            if (TryGetCall(out var webRtc, out string callId))
                webRtc.SetTalkback(callId, talkbackIndex);
        }

        public void SetTalkbackSlider(int talkbackSlider)
        {
            if (TryGetCall(out var webRtc, out string callId))
                webRtc.SetTalkbackSlider(callId, talkbackSlider);
        }

        public void EndCall()
        {
            if (TryGetCall(out var webRtc, out string callId))
                webRtc.EndCall(callId);
            // The mapping is removed even when no call was found, so EndCall can run more than
            // once without failing.
            _connectionManager.RemoveClient(Context.ConnectionId);
        }

        public override Task OnDisconnectedAsync(Exception exception)
        {
            // Closing the guest page therefore ends the call in the same way as an explicit
            // EndCall.
            EndCall();
            return base.OnDisconnectedAsync(exception);
        }

        private bool TryGetCall(out Module.Core.CollaborationTools.CollaborationToolWebRtc webRtc, out string callId)
        {
            // The call id is looked up from the connection id. webRtc is set to null first because
            // the out value must be assigned even when the empty-id check skips TryGetWebRtc.
            callId = _connectionManager.GetWebRtcCallId(Context.ConnectionId);
            webRtc = null;
            return !string.IsNullOrEmpty(callId) && _collaborationServer.CollaborationTools.TryGetWebRtc(out webRtc);
        }

        private Task HangUp(WebRtcHangUpReason reason)
        {
            // The reason is sent only to the calling connection.
            return Clients.Caller.SendAsync("HangUp", reason);
        }
    }
}
