/*
 * Routes WebRTC signalling and call events from the collaboration server to the SignalR connection
 * of the browser client that owns each call. AddClient maps a connection id to a WebRTC session id
 * and call id. The event handlers wired in the constructor find the connection by call id and push
 * Description, IceCandidate, CallCreated, Connected, OnAirStateChanged or HangUp messages to it. A
 * client is dropped by RemoveClient or when its call ends. The map is a ConcurrentDictionary, so
 * hub calls and events on other threads can read and change it at the same time.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Security.Cryptography;
using BravoTo.Module.PelvoNia.Models;
using BravoTo.Module.Core.App;
using BravoTo.Module.Core.Models;
using BravoTo.Module.Core.Models.EventArgs;
using BravoTo.WebHost.Hubs;
using BravoTo.WebHost.Models;
using Microsoft.AspNetCore.SignalR;
using Serilog;
using SIPSorcery.Net;

namespace BravoTo.WebHost.Services
{
    public class WebRtcConnectionManager : IDisposable
    {
        private readonly ILogger _logger;
        private readonly IHubContext<WebRtcHub> _hubContext;
        private readonly CollaborationServer _collaborationServer;
        /// <summary>
        /// Keyed by SignalR connection id; each entry holds the session id and call id given to
        /// AddClient.
        /// </summary>
        private readonly ConcurrentDictionary<string, WebRtcClient> _clients;

        public WebRtcConnectionManager(CollaborationServer collaborationServer, IHubContext<WebRtcHub> hubContext, ILogger logger)
        {
            _logger = logger;
            _collaborationServer = collaborationServer;
            _hubContext = hubContext;
            _clients = new ConcurrentDictionary<string, WebRtcClient>();
            
            _collaborationServer.CollaborationTools.CallAdded += OnCallAdded;
            _collaborationServer.CollaborationTools.CallRemoved += OnCallEnded;
            _collaborationServer.CollaborationTools.WebRtcSessionDescription += OnWebRtcDescription;
            _collaborationServer.CollaborationTools.WebRtcIceCandidate += OnWebRtcIceCandidate;
            _collaborationServer.CollaborationTools.CallConnectionEstablished += OnWebRtcCallConnectionEstablished;
            _collaborationServer.CollaborationTools.WebRtcOnAirStateChanged += OnOnAirStateChanged;
        }

        public void Dispose()
        {
            _collaborationServer.CollaborationTools.CallAdded -= OnCallAdded;
            _collaborationServer.CollaborationTools.CallRemoved -= OnCallEnded;
            _collaborationServer.CollaborationTools.WebRtcSessionDescription -= OnWebRtcDescription;
            _collaborationServer.CollaborationTools.WebRtcIceCandidate -= OnWebRtcIceCandidate;
            _collaborationServer.CollaborationTools.CallConnectionEstablished -= OnWebRtcCallConnectionEstablished;
            _collaborationServer.CollaborationTools.WebRtcOnAirStateChanged -= OnOnAirStateChanged;
        }

        /// <summary>
        /// Registering the same connection id again replaces its earlier entry rather than adding a
        /// second one.
        /// </summary>
        public void AddClient(string connectionId, string webRtcSessionId, string webRtcCallId)
        {
            var webRtcClient = new WebRtcClient
            {
                WebRtcSessionId = webRtcSessionId,
                WebRtcCallId = webRtcCallId,
            };
            _clients[connectionId] = webRtcClient;
        }

        /// <summary>
        /// Returns false when the connection was never registered or was already removed, for
        /// instance after OnCallEnded dropped it. The debug log then lists the remaining
        /// connections with their session ids.
        /// </summary>
        public bool RemoveClient(string connectionId)
        {
            var success = _clients.TryRemove(connectionId, out _);
            if (!success)
            {
                _logger.Debug("Unable to remove WebRTC client with connectionid {ConnectionId}\nExisting clients: {Clients}", connectionId, string.Join("\n", _clients.Select(c => $"{c.Key} (webRtcId: {c.Value.WebRtcSessionId})").ToList()) );
            }
            return success;
        }

        /// <summary>
        /// Matches session ids case-insensitively through ToLower, so "AbC" matches "abc", and
        /// scans every client.
        /// </summary>
        public bool AnyConnectionWithlink(string webRtcSessionId)
        {
            return _clients.Any(c => c.Value.WebRtcSessionId.ToLower() == webRtcSessionId.ToLower());
        }
        
        public string GetWebRtcCallId(string connectionId)
        {
            return _clients.TryGetValue(connectionId, out var webRtcClient) ? webRtcClient.WebRtcCallId : "";
        }

        /// <summary>
        /// A linear scan by exact call id. FirstOrDefault gives null when nothing matches, so the
        /// method returns false. If several connections share a call id, dictionary order does not
        /// define which one is returned.
        /// </summary>
        private bool TryGetClientConnectionId(string callId, out string connectionId)
        {
            connectionId = _clients
                .Where(c => c.Value.WebRtcCallId == callId)
                .Select(c => c.Key)
                .FirstOrDefault();

            return !string.IsNullOrEmpty(connectionId);
        }
        /// <summary>
        /// Only NoPbxAccount maps to a specific reason; every other end reason sends None.
        /// </summary>
        private WebRtcHangUpReason GetHangUpReason(CallEndedReason reason)
        {
            if (reason == CallEndedReason.NoPbxAccount)
            {
                return WebRtcHangUpReason.NoPbxClientAvailable;
            }
            
            return WebRtcHangUpReason.None;
        }
        
        private void OnWebRtcDescription(string callId, RTCSessionDescriptionInit description)
        {
            if (TryGetClientConnectionId(callId, out var connId))
            {
                // The SDP type is sent as its enum name, so RTCSdpType.offer becomes "offer", next
                // to the raw SDP text.
                var sdp = new
                {
                    type = Enum.GetName(typeof(RTCSdpType), description.type),
                    sdp = description.sdp
                };
                // SendAsync is not awaited, so the event handler returns without waiting for
                // delivery to the browser.
                _ = _hubContext.Clients.Client(connId).SendAsync("Description", sdp);
            }
        }

        private void OnWebRtcIceCandidate(string callId, RTCIceCandidate candidate)
        {
            // The candidate is converted to its JSON form and parsed into RTCIceCandidateInit; if
            // parsing fails, nothing is sent.
            if (TryGetClientConnectionId(callId, out var connId) && RTCIceCandidateInit.TryParse(candidate.toJSON(), out var candidateInit))
            {
                _ = _hubContext.Clients.Client(connId).SendAsync("IceCandidate", candidateInit);
            }
        }
        
        private void OnWebRtcCallConnectionEstablished(CollaborationToolType collaborationToolType, CollaborationServerCallUpdatedEventArgs e)
        {
            if (collaborationToolType == CollaborationToolType.WebRtc && _collaborationServer.CollaborationTools.TryGetWebRtc(out var webRtcCollaborationTool))
            {
                // The call id is derived from the hybrid device name and PBX account index carried
                // by the event.
                var callId = webRtcCollaborationTool.GetWebRtcCallId(e.HybridDeviceName, e.PbxAccountIndex);
                
                if (TryGetClientConnectionId(callId, out var connId))
                {
                    _ = _hubContext.Clients.Client(connId).SendAsync("Connected");
                    
                    // Right after Connected, the current on-air state is sent as a boolean, so the
                    // client starts with the right state without waiting for a change event.
                    var audioLineStatus = webRtcCollaborationTool.GetOnAirState(callId);
                    _logger.Debug("Call connection established. OnAirState: {OnAirState}", audioLineStatus);
                    _ = _hubContext.Clients.Client(connId).SendAsync("OnAirStateChanged", audioLineStatus == LineAudioStatus.Onair);
                }
            }
        }

        private void OnOnAirStateChanged(string callId, LineAudioStatus onAirState)
        {
            if (TryGetClientConnectionId(callId, out var connId))
            {
                _ = _hubContext.Clients.Client(connId).SendAsync("OnAirStateChanged", onAirState == LineAudioStatus.Onair);
            }
        }

        private void OnCallAdded(CollaborationToolType type, CollaborationServerCallUpdatedEventArgs eventArgs)
        {
            if (type != CollaborationToolType.WebRtc || !_collaborationServer.CollaborationTools.TryGetWebRtc(out var webRtcCollaborationTool))
            {
                return;
            }
            
            // A null or empty call id ends handling here, and nothing is sent.
            var callId = webRtcCollaborationTool.GetWebRtcCallId(eventArgs.HybridDeviceName, eventArgs.PbxAccountIndex);
            if (string.IsNullOrEmpty(callId))
            {
                return;
            }
            
            if (TryGetClientConnectionId(callId, out var connId))
            {
                _ = _hubContext.Clients.Client(connId).SendAsync("CallCreated");
            }
        }

        private void OnCallEnded(CollaborationToolType type, CollaborationServerCallRemovedEventArgs eventArgs)
        {
            if (type != CollaborationToolType.WebRtc || !_collaborationServer.CollaborationTools.TryGetWebRtc(out var webRtcCollaborationTool))
            {
                return;
            }

            var callId = webRtcCollaborationTool.GetWebRtcCallId(eventArgs.HybridDeviceName, eventArgs.PbxAccountIndex);
            if (!string.IsNullOrEmpty(callId) && TryGetClientConnectionId(callId, out var connId))
            {
                // HangUp is queued before the entry is removed. After removal, later events for
                // this call id find no connection.
                _ = _hubContext.Clients.Client(connId).SendAsync("HangUp", GetHangUpReason(eventArgs.Reason));
                RemoveClient(connId);
            }
        }

        private class WebRtcClient
        {
            public string WebRtcSessionId { get; set; }
            public string WebRtcCallId { get; set; }
        }
    }
}
