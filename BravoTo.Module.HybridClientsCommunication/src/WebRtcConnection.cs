/*
 * Wraps one native WebRTC client for a single line index. The constructor sets up a fixed STUN
 * server, an RTP port range, downscaled sending and I420 receive format. It then turns the
 * client's line-less, string-based callbacks into events that carry the line index and SIPSorcery
 * description and candidate types. Dispose detaches those callbacks and then closes and disposes
 * the client.
 */
using BravoTo.Module.WebRtc;
using BravoTo.Module.WebRtc.Models;
using SIPSorcery.Net;
using System;

namespace BravoTo.Module.HybridClientsCommunication.WebRtc
{
    internal class WebRtcConnection : IDisposable
    {
        /// <summary>
        /// The port constants are the fallback range used when the caller's range is rejected.
        /// </summary>
        private const string STUN_URL = "stun:stun.l.google.com:19302";
        private const int RTP_START_PORT = 30000;
        private const int RTP_END_PORT = 30100;

        private readonly short _lineIndex;
        private readonly IWebRtcClient _client;

        public IWebRtcClient Client => _client;

        public event Action<short> Connected;
        public event Action<short> Disconnected;
        public event Action<short, RTCSessionDescriptionInit> Description;
        public event Action<short, RTCIceCandidate> IceCandidate;
        public event Action<short, VideoFrameBuffer> VideoReceived;

        /// <summary>
        /// A negative minimum or a maximum not above the minimum falls back to 30000–30100. For
        /// example, (40000, 40000) or (-1, 500) both end up as 30000–30100.
        /// </summary>
        public WebRtcConnection(short lineIndex, int minRtpPort = RTP_START_PORT, int maxRtpPort = RTP_END_PORT)
        {
            if (minRtpPort < 0 || maxRtpPort <= minRtpPort)
            {
                minRtpPort = RTP_START_PORT;
                maxRtpPort = RTP_END_PORT;
            }

            _lineIndex = lineIndex;
            var stunConfig = new StunServerConfig { StunServerUrl = STUN_URL };
            var rtpPortConfig = new RtpPortConfig { MinPort = minRtpPort, MaxPort = maxRtpPort };
            _client = new WebRtcNativeClient(stunConfig, null, rtpPortConfig);
            _client.SetScaleDownSendVideo(true);
            _client.SetVideoReceiveFormat(WebRtcNativeSharp.Models.VideoFormatType.I420);
            _client.VideoReceived += OnVideoReceived;
            _client.IceCandidate += OnIceCandidate;
            _client.Description += OnDescription;
            _client.Disconnected += OnDisconnected;
            _client.Connected += OnConnected;
        }

        /// <summary>
        /// Handlers are detached before Close, so nothing raised during closing is forwarded as a
        /// line event.
        /// </summary>
        public void Dispose()
        {
            _client.VideoReceived -= OnVideoReceived;
            _client.IceCandidate -= OnIceCandidate;
            _client.Description -= OnDescription;
            _client.Disconnected -= OnDisconnected;
            _client.Connected -= OnConnected;
            _client.Close();
            _client.Dispose();
        }

        /// <summary>
        /// The match is case-sensitive and falls back to offer. For example, "answer" maps to
        /// answer, but "Answer", null or any unknown string map to offer.
        /// </summary>
        private RTCSdpType GetSdpType(string type)
        {
            switch (type)
            {
                case "answer":
                    return RTCSdpType.answer;
                case "offer":
                    return RTCSdpType.offer;
                case "pranswer":
                    return RTCSdpType.pranswer;
                case "rollback":
                    return RTCSdpType.rollback;
                default:
                    return RTCSdpType.offer;
            }
        }

        private void OnConnected()
        {
            Connected?.Invoke(_lineIndex);
        }

        private void OnDisconnected()
        {
            Disconnected?.Invoke(_lineIndex);
        }

        /// <summary>
        /// Rebuilds the client's string pair as a SIPSorcery description before tagging it with
        /// this connection's line.
        /// </summary>
        private void OnDescription(string type, string sdp)
        {
            var description = new RTCSessionDescriptionInit
            {
                type = GetSdpType(type),
                sdp = sdp
            };

            Description?.Invoke(_lineIndex, description);
        }

        /// <summary>
        /// Wraps the candidate fields in an RTCIceCandidate so subscribers get the SIPSorcery type
        /// rather than raw strings.
        /// </summary>
        private void OnIceCandidate(string sdpMid, int sdpMLineIndex, string sdp)
        {
            var candidate = new RTCIceCandidate(new RTCIceCandidateInit
            {
                sdpMid = sdpMid,
                sdpMLineIndex = (ushort)sdpMLineIndex,
                candidate = sdp
            });

            IceCandidate?.Invoke(_lineIndex, candidate);
        }

        private void OnVideoReceived(VideoFrameBuffer frame)
        {
            VideoReceived?.Invoke(_lineIndex, frame);
        }
    }
}
