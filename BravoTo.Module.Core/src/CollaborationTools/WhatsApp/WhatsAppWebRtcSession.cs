/*
 * Bridges one incoming WhatsApp call's WebRTC leg to a PBX call leg. The constructor attaches
 * handlers to both clients. Start creates the PBX call and then passes the SDP offer to the WebRTC
 * client, whose description and ICE candidates are re-raised as events keyed by the WhatsApp call
 * id. WebRTC audio is packed into one reused RTP packet as little-endian 16-bit PCM and sent to
 * the PBX. PBX packets in the 48 kHz PCM format go back the other way. RetargetPbxClient moves the
 * subscriptions onto a new PBX client, Terminate closes both legs, and Dispose detaches every
 * handler.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using BravoTo.Module.PelvoNia.Models;
using BravoTo.Module.GarvidexTHPbx.Client;
using BravoTo.Module.Common.Helpers;
using BravoTo.Module.Core.Models;
using BravoTo.Module.Core.Pbx;
using BravoTo.Module.WebRtc;
using Serilog;
using SIPSorcery.Net;
using SIPSorceryMedia.Abstractions;

namespace BravoTo.Module.Core.CollaborationTools.WhatsApp
{
    public class WhatsAppWebRtcSession : IDisposable
    {
        private readonly ILogger _logger;
        private readonly IWebRtcClient _webRtcClient;
        private IPbxClient _pbxClient;
        /// <summary>
        /// One packet is reused for every WebRTC audio frame sent to the PBX, and its payload
        /// buffer is overwritten in place for each frame.
        /// </summary>
        private readonly RTPPacket _audioReceivePacket;

        /// <summary>
        /// Set only by Dispose, and it also makes a later Terminate do nothing.
        /// </summary>
        private bool _disposed;

        public string WhatsAppCallId { get; }
        public string FromNumber { get; }
        public string FromName { get; }
        /// <summary>
        /// Both properties read the current client, so their values change after RetargetPbxClient.
        /// </summary>
        public int PbxAccountIndex => _pbxClient.AccountIndex;
        public Guid PbxClientId => _pbxClient.Id;
        /// <summary>
        /// This class never adds to the list; it only exposes it.
        /// </summary>
        public List<int> TriedAccountIndices { get; } = new List<int>();

        /// <summary>
        /// Every event passes the WhatsApp call id first. SdpAnswerReady then gets the SDP text,
        /// and IceCandidateReady gets the candidate string.
        /// </summary>
        public event Action<string, string> SdpAnswerReady;
        public event Action<string, string> IceCandidateReady;
        public event Action<string> CallEstablished;
        /// <summary>
        /// Raised both by a WebRTC disconnect and by a PBX call end, so subscribers can receive it
        /// more than once for one call.
        /// </summary>
        public event Action<string> CallEnded;
        public event Action<string, LineAudioStatus> AudioStateChanged;

        public WhatsAppWebRtcSession(
            string whatsAppCallId,
            string fromNumber,
            string fromName,
            IWebRtcClient webRtcClient,
            IPbxClient pbxClient,
            ILogger logger)
        {
            WhatsAppCallId = whatsAppCallId;
            FromNumber = fromNumber;
            FromName = fromName;
            _webRtcClient = webRtcClient;
            _pbxClient = pbxClient;
            _logger = logger.ForContext("WhatsAppCallId", whatsAppCallId).ForContext("FromNumber", fromNumber);

            _audioReceivePacket = new CustomRTPPacket(960);
            // The header size is set once from the buffer length because every outgoing frame
            // reuses this same buffer.
            _audioReceivePacket.Header.PayloadSize = _audioReceivePacket.Payload.Length;

            // Handlers are attached here, before Start, so events caused by SetDescription already
            // reach this session.
            _webRtcClient.Description += OnWebRtcDescription;
            _webRtcClient.IceCandidate += OnWebRtcIceCandidate;
            _webRtcClient.Connected += OnWebRtcConnected;
            _webRtcClient.Disconnected += OnWebRtcDisconnected;
            _webRtcClient.AudioReceived += OnWebRtcAudioReceived;

            SubscribePbx();
        }

        public async Task Start(string sdpOffer, int studio)
        {
            _logger.Debug("Starting WhatsApp session for {CallId} from {Number}", WhatsAppCallId, FromNumber);
            // The offer is applied only after the PBX call task completes. If CreatePbxCall
            // throws, the WebRTC client never receives the offer.
            await CreatePbxCall(studio);
            _webRtcClient.SetDescription("offer", sdpOffer);
            _logger.Debug("WhatsApp session started on PBX line {AccountIndex}", _pbxClient.AccountIndex);
        }

        public async Task RetargetPbxClient(IPbxClient newPbxClient, int studio)
        {
            // The null check runs before any state changes, so a rejected call leaves the current
            // client and its handlers in place.
            if (newPbxClient == null)
            {
                throw new ArgumentNullException(nameof(newPbxClient));
            }

            var previousAccountIndex = _pbxClient.AccountIndex;
            // The old client's handlers are removed before the swap so its events stop reaching
            // this session. The WebRTC leg is left as it is, and only a new PBX call is created.
            UnsubscribePbx();
            _pbxClient = newPbxClient;
            SubscribePbx();

            await CreatePbxCall(studio);
            _logger.Debug("WhatsApp call {CallId} moved from line {PreviousAccountIndex} to line {AccountIndex}.", WhatsAppCallId, previousAccountIndex, _pbxClient.AccountIndex);
        }

        public void Terminate()
        {
            if (_disposed) return;
            _logger.Debug("Terminating WhatsApp session {CallId}", WhatsAppCallId);
            // Close and DropCall share one try block, so an exception from Close skips DropCall.
            // It is then only logged at debug level. Handlers stay attached until Dispose.
            try
            {
                _webRtcClient.Close();
                _pbxClient.DropCall();
            }
            catch (Exception ex)
            {
                _logger.Debug("Failed to terminate WhatsApp call {CallId}. {Message}", WhatsAppCallId, ex.Message);
            }
        }

        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;

            _webRtcClient.Description -= OnWebRtcDescription;
            _webRtcClient.IceCandidate -= OnWebRtcIceCandidate;
            _webRtcClient.Connected -= OnWebRtcConnected;
            _webRtcClient.Disconnected -= OnWebRtcDisconnected;
            _webRtcClient.AudioReceived -= OnWebRtcAudioReceived;
            // The PBX client is only unsubscribed here, never disposed. Only the WebRTC client is
            // disposed.
            UnsubscribePbx();

            try { _webRtcClient.Dispose(); }
            catch (Exception ex) { _logger.Warning(ex, "Failed to dispose WebRTC client of WhatsApp session {CallId}.", WhatsAppCallId); }

            _logger.Debug("WhatsApp session disposed: {CallId}", WhatsAppCallId);
        }

        public WebRtcAudioStatistics GetAudioStatistics()
        {
            // The packet counts and bit rates are copied from the WebRTC client's inbound and
            // outbound audio stats, and the raw stat objects are attached as well.
            var stats = _webRtcClient.GetStats();
            return new WebRtcAudioStatistics
            {
                PacketsReceived = stats.InboundAudioStats.PacketsReceived,
                PacketsSent = stats.OutboundAudioStats.PacketsSent,
                InboundBitRatePerSecond = (uint)stats.InboundAudioStats.BytesReceivedInBitsPerSecond,
                OutboundBitRatePerSecond = (uint)stats.OutboundAudioStats.BytesSentInBitsPerSecond,
                InboundStats = stats.InboundAudioStats,
                OutboundStats = stats.OutboundAudioStats
            };
        }

        /// <summary>
        /// Both Start and RetargetPbxClient use this method, so each PBX client gets the WebRtc
        /// mode and the call id before CreateCall runs.
        /// </summary>
        private Task CreatePbxCall(int studio)
        {
            _pbxClient.SetConnectionMode(PbxConnectionMode.WebRtc);
            _pbxClient.SetWhatsAppCallId(WhatsAppCallId);

            // Only the 48 kHz PCM format is offered. It matches the format id used both when
            // sending audio to the PBX and when filtering audio coming from it.
            var preferredFormats = new List<AudioFormat> { BravoTo.Module.GarvidexTHPbx.Constants.PelvoNiaConstants.Pcm48kHzFormat };
            return _pbxClient.CreateCall(FromName, FromNumber, studio, preferredFormats);
        }

        private void SubscribePbx()
        {
            _pbxClient.CallAnsweredByRemote += OnPbxCallAnswered;
            _pbxClient.CallEnded += OnPbxCallEnded;
            _pbxClient.AudioReceived += OnPbxAudioReceived;
            _pbxClient.AudioStreamingInfoUpdated += OnPbxAudioStreamingInfoUpdated;
        }

        private void UnsubscribePbx()
        {
            _pbxClient.CallAnsweredByRemote -= OnPbxCallAnswered;
            _pbxClient.CallEnded -= OnPbxCallEnded;
            _pbxClient.AudioReceived -= OnPbxAudioReceived;
            _pbxClient.AudioStreamingInfoUpdated -= OnPbxAudioStreamingInfoUpdated;
        }

        private void OnWebRtcDescription(string type, string sdp)
        {
            // The description type is logged but not forwarded, so subscribers get only the SDP
            // text.
            _logger.Debug("SDP answer ready for {CallId} type={Type}", WhatsAppCallId, type);
            SdpAnswerReady?.Invoke(WhatsAppCallId, sdp);
        }

        private void OnWebRtcIceCandidate(string sdpMid, int sdpMLineIndex, string sdp)
        {
            _logger.Debug("ICE candidate for {CallId}", WhatsAppCallId);
            // sdpMid and sdpMLineIndex are dropped, and only the candidate string is forwarded.
            IceCandidateReady?.Invoke(WhatsAppCallId, sdp);
        }

        private void OnWebRtcConnected()
        {
            _logger.Debug("Incoming WhatsApp call from {Number} connected. Waiting for studio (call {CallId}).", FromNumber, WhatsAppCallId);
            CallEstablished?.Invoke(WhatsAppCallId);
        }

        private void OnWebRtcDisconnected()
        {
            _logger.Debug("WebRTC disconnected for {CallId}", WhatsAppCallId);
            CallEnded?.Invoke(WhatsAppCallId);
        }

        private void OnWebRtcAudioReceived(short[] pcmData)
        {
            try
            {
                // The samples are written into the shared payload buffer, and the full buffer
                // length is sent whatever the size of pcmData.
                EndianConverter.ShortToByteLittleEndian(pcmData, _audioReceivePacket.Payload);
                _pbxClient.SendAudio(_audioReceivePacket, (uint)_audioReceivePacket.Payload.Length, BravoTo.Module.GarvidexTHPbx.Constants.PelvoNiaConstants.Pcm48kHzFormat.FormatID);
            }
            catch (Exception ex)
            {
                // Failures are logged and swallowed, so one bad frame does not throw out of the
                // audio callback.
                _logger.Debug("Audio Meta→PBX error: {Message}", ex.Message);
            }
        }

        private void OnPbxCallAnswered(Guid pbxClientId) => _logger.Debug("PBX call answered for {CallId}", WhatsAppCallId);

        private void OnPbxCallEnded(Guid pbxClientId)
        {
            _logger.Debug("PBX call ended for {CallId}", WhatsAppCallId);
            CallEnded?.Invoke(WhatsAppCallId);
        }

        private void OnPbxAudioReceived(Guid pbxClientId, RTPPacket rtpPacket)
        {
            try
            {
                // Packets with any other payload type are dropped without logging.
                if (rtpPacket.Header.PayloadType == BravoTo.Module.GarvidexTHPbx.Constants.PelvoNiaConstants.Pcm48kHzFormat.FormatID)
                    _webRtcClient.SendAudio(rtpPacket.Payload);
            }
            catch (Exception ex)
            {
                _logger.Debug("Audio PBX→Meta error: {Message}", ex.Message);
            }
        }

        private void OnPbxAudioStreamingInfoUpdated(Guid pbxClientId)
        {
            // The guard skips the event when the current client has no streaming info yet.
            if (_pbxClient?.AudioStreamingInfo != null)
                AudioStateChanged?.Invoke(WhatsAppCallId, _pbxClient.AudioStreamingInfo.AudioStatus);
        }
    }
}
