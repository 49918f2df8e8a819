/*
 * Relays the SignalR calls of hybrid PC clients to the injected HybridVideoWebRtcManager, passing
 * the caller's connection id with each call so the manager can tell the clients apart. Connecting
 * and disconnecting add and remove the client. The other methods forward line registration, stream
 * reservation, SDP, ICE and key-frame requests for one line index. Null line arrays become empty,
 * SDP types that do not parse are dropped, and null candidates are ignored.
 */
using BravoTo.WebHost.Services.VideoStreaming;
using Microsoft.AspNetCore.SignalR;
using SIPSorcery.Net;

namespace BravoTo.WebHost.Hubs
{
    /// <summary>
    /// Hub of the hybrid PC clients that exchange video with the server over WebRTC, one connection per
    /// line; every call is handed to HybridVideoWebRtcManager, which answers on this hub.
    /// </summary>
    public class HybridVideoWebRtcSignalingHub : Hub
    {
        /// <summary>
        /// SignalR creates a new hub instance for each call, so all per-client state has to live in
        /// this shared manager.
        /// </summary>
        private readonly HybridVideoWebRtcManager _manager;

        public HybridVideoWebRtcSignalingHub(HybridVideoWebRtcManager manager)
        {
            _manager = manager;
        }

        public override Task OnConnectedAsync()
        {
            _manager.AddClient(Context.ConnectionId);
            return base.OnConnectedAsync();
        }

        public override Task OnDisconnectedAsync(Exception exception)
        {
            _manager.RemoveClient(Context.ConnectionId);
            return base.OnDisconnectedAsync(exception);
        }

        public void SetClientName(string clientName)
        {
            _manager.SetClientName(Context.ConnectionId, clientName);
        }

        public void UpdateLines(short[] lines, int studio, string deviceName)
        {
            // A null array from the client is replaced with an empty one, so the manager never
            // receives null lines.
            _manager.UpdateLines(Context.ConnectionId, lines ?? new short[0], studio, deviceName);
        }

        public void ReserveVideoStream(short lineIndex)
        {
            _manager.ReserveVideoStreamForClient(Context.ConnectionId, lineIndex);
        }

        public void FreeVideoStream(short lineIndex)
        {
            _manager.FreeVideoStreamForClient(Context.ConnectionId, lineIndex);
        }

        public void SetDescription(short lineIndex, string type, string sdp)
        {
            // The match ignores case, so "offer" and "Offer" both parse. An unknown type is
            // dropped without any reply to the client.
            if (Enum.TryParse(type, true, out RTCSdpType sdpType))
                _manager.SetDescription(Context.ConnectionId, lineIndex, new RTCSessionDescriptionInit { type = sdpType, sdp = sdp });
        }

        public void SetIceCandidate(short lineIndex, RTCIceCandidateInit candidate)
        {
            if (candidate != null)
                _manager.SetIceCandidate(Context.ConnectionId, lineIndex, candidate);
        }

        public void RequestKeyFrame(short lineIndex)
        {
            // Asks for a new key frame on that line.
            _manager.RequestKeyFrameFromCollaborationServer(Context.ConnectionId, lineIndex);
        }
    }
}
