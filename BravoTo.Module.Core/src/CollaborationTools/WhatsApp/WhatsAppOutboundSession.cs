using BravoTo.Module.PelvoNia.Models;
using BravoTo.Module.GarvidexTHPbx.Client;
using BravoTo.Module.GarvidexTHPbx.Constants;
using BravoTo.Module.Common.Helpers;
using BravoTo.Module.Core.Models;
using BravoTo.Module.Core.Pbx;
using BravoTo.Module.WebRtc;
using Serilog;
using SIPSorcery.Net;
using System;

namespace BravoTo.Module.Core.CollaborationTools.WhatsApp
{
    /// <summary>
    /// One outgoing WhatsApp call: a PBX line bridged to a WebRTC session on the WhatsApp side.
    /// Audio from WhatsApp is forwarded to the PBX line once the customer has accepted the call.
    /// </summary>
    public class WhatsAppOutboundSession : IDisposable
    {
        private readonly ILogger _logger;
        private readonly IWebRtcClient _webRtcClient;
        private IPbxClient _pbxClient;
        private readonly RTPPacket _audioReceivePacket;

        private bool _disposed;
        private bool _webRtcConnected;
        private bool _customerAccepted;

        /// <summary>
        /// WhatsApp call ID - a pending placeholder at first, replaced by the ID assigned by the
        /// Calling API and by the ID of the customer's answer.
        /// </summary>
        public string WhatsAppCallId { get; private set; } = "";

        /// <summary>
        /// Second call ID slot, kept apart from WhatsAppCallId; nothing in this class ever assigns
        /// it, so it stays empty unless set elsewhere.
        /// </summary>
        public string WhatsAppCallId360 { get; private set; } = "";

        public event Action<string, string> SdpOfferReady;
        public event Action<string> CallEstablished;
        public event Action<string> CallEnded;
        public event Action<string, LineAudioStatus> AudioStateChanged;

        /// <summary>Normalized mobile number of the WhatsApp recipient.</summary>
        public string ToNumber { get; }

        /// <summary>Index of the PBX line this outgoing call sits on.</summary>
        public int PbxAccountIndex => _pbxClient?.AccountIndex ?? -1;

        /// <summary>ID of the PBX line this outgoing call sits on.</summary>
        public Guid PbxClientId => _pbxClient?.Id ?? Guid.Empty;

        public WhatsAppOutboundSession(string toNumber, IWebRtcClient webRtcClient, IPbxClient pbxClient, ILogger logger)
        {
            ToNumber = toNumber;
            _webRtcClient = webRtcClient;
            _pbxClient = pbxClient;
            _logger = logger.ForContext("ToNumber", toNumber);
            // One reusable packet serves every forwarded frame, so the payload buffer is
            // overwritten on each callback and is sized once for 960 samples.
            _audioReceivePacket = new CustomRTPPacket(960);
            // The header payload size follows the full buffer, not the frame; the real byte count
            // goes separately to SendAudio.
            _audioReceivePacket.Header.PayloadSize = _audioReceivePacket.Payload.Length;

            // Handlers are attached before anything can start the WebRTC client, so no description
            // or connection event is lost; Dispose detaches the same set.
            _webRtcClient.Description += OnWebRtcDescription;
            _webRtcClient.Connected += OnWebRtcConnected;
            _webRtcClient.Disconnected += OnWebRtcDisconnected;
            _webRtcClient.AudioReceived += OnWebRtcAudioReceived;
            _webRtcClient.ConnectionStateChanged += OnConnectionStateChanged;

            // A unique placeholder lets events fired before the Calling API replies carry an ID
            // that cannot collide with another pending session.
            WhatsAppCallId = "outbound-pending-" + Guid.NewGuid().ToString("N");
            _logger.Debug("Outgoing WhatsApp call session created for {ToNumber}.", ToNumber);

            if (_pbxClient != null)
                WirePbxClient(_pbxClient);
        }

        /// <summary>
        /// Creates the audio offer for this session's WebRTC client;
        /// the result is passed on through <see cref="SdpOfferReady"/>.
        /// </summary>
        public void CreateOffer()
        {
            // The offer only starts here; the SDP arrives later through OnWebRtcDescription and
            // goes out as SdpOfferReady with ToNumber, since no call ID exists yet.
            _webRtcClient.CreateOffer(true, false);
        }

        /// <summary>
        /// Adopts the WhatsApp call ID returned for our Calling API "initiate call" request.
        /// </summary>
        public void Set360CallId(string callId)
        {
            WhatsAppCallId = callId;
            _logger.Debug("WhatsApp Calling API call ID assigned to outgoing call to {ToNumber}: {CallId}", ToNumber, callId);
        }

        /// <summary>
        /// The customer answered: adopts <paramref name="whatsAppCallId"/>, switches the PBX line
        /// to WebRTC client mode and applies the remote SDP answer to the WebRTC session.
        /// </summary>
        public void SetRemoteAnswer(string whatsAppCallId, string sdpAnswer)
        {
            // Order matters: the PBX line is put into WebRTC client mode and given the call ID
            // before the answer is applied, so it is ready when audio starts.
            _logger.Debug("Applying customer's WhatsApp answer for outgoing call {CallId} to {ToNumber} - connecting audio.", whatsAppCallId, ToNumber);
            WhatsAppCallId = whatsAppCallId;
            _pbxClient?.SetConnectionMode(PbxConnectionMode.WebRtcClientMode);
            _pbxClient?.SetWhatsAppCallId(whatsAppCallId);
            _webRtcClient.SetDescription("answer", sdpAnswer);
        }

        /// <summary>WebRTC connection statistics for the monitoring data.</summary>
        public WebRtcAudioStatistics GetAudioStatistics()
        {
            // The bit rates are narrowed to uint by a plain cast, so a negative or oversized value
            // is not kept as is.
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

        public void SendAudioToWebRtc(byte[] payload)
        {
            // Errors are only logged at debug level, so one bad frame does not stop the caller's
            // audio loop.
            try
            {
                _webRtcClient.SendAudio(payload);
            }
            catch (Exception e)
            {
                _logger.Debug("Audio PBX→Meta error: {Message}", e.Message);
            }
        }

        /// <summary>Terminates the call - hangs up the WebRTC session and the PBX line.</summary>
        public void Terminate()
        {
            // After Dispose the handlers are gone and the WebRTC client is disposed, so there is
            // nothing left to close.
            if (_disposed)
                return;

            _logger.Debug("Terminating outgoing WhatsApp call {CallId} to {ToNumber}.", WhatsAppCallId, ToNumber);
            try
            {
                // Closing WebRTC first: if it throws, DropCall is skipped and the PBX line stays
                // up; the error is only logged.
                _webRtcClient.Close();
                _pbxClient?.DropCall();
            }
            catch (Exception e)
            {
                _logger.Debug(e, "Failed to terminate outgoing WhatsApp call {CallId} to {ToNumber}.", WhatsAppCallId, ToNumber);
            }
        }

        /// <summary>
        /// Dispose does not hang up; call Terminate first to end the call. Guarded so a second call
        /// does nothing.
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
                return;
            // Set first so a Terminate racing with or following Dispose returns at once.
            _disposed = true;
            _logger.Debug("Outgoing WhatsApp call session for {ToNumber} disposed (call {CallId}).", ToNumber, WhatsAppCallId);

            _webRtcClient.Description -= OnWebRtcDescription;
            _webRtcClient.Connected -= OnWebRtcConnected;
            _webRtcClient.Disconnected -= OnWebRtcDisconnected;
            _webRtcClient.AudioReceived -= OnWebRtcAudioReceived;
            _webRtcClient.ConnectionStateChanged -= OnConnectionStateChanged;
            if (_pbxClient != null)
                UnwirePbxClient(_pbxClient);

            try
            {
                _webRtcClient.Dispose();
            }
            catch (Exception e)
            {
                _logger.Warning(e, "Failed to dispose WebRTC client of outbound WhatsApp call {CallId}.", WhatsAppCallId);
            }
        }

        private void WirePbxClient(IPbxClient client)
        {
            client.CallAnsweredByRemote += OnPbxCallAnswered;
            client.CallEnded += OnPbxCallEnded;
            client.AudioStreamingInfoUpdated += OnPbxAudioStreamingInfoUpdated;
        }

        private void UnwirePbxClient(IPbxClient client)
        {
            client.CallAnsweredByRemote -= OnPbxCallAnswered;
            client.CallEnded -= OnPbxCallEnded;
            client.AudioStreamingInfoUpdated -= OnPbxAudioStreamingInfoUpdated;
        }

        private void OnWebRtcDescription(string type, string sdp)
        {
            _logger.Debug("Local WebRTC {Type} description ready for outgoing call to {ToNumber} ({Length} bytes).",
                type, ToNumber, sdp?.Length ?? 0);
            // Only the local offer is passed on; other description types are just logged.
            if (type == "offer")
                SdpOfferReady?.Invoke(ToNumber, sdp);
        }

        private void OnWebRtcConnected()
        {
            _logger.Debug("WebRTC audio connected for outgoing WhatsApp call {CallId} to {ToNumber}.", WhatsAppCallId, ToNumber);
            _webRtcConnected = true;
            // CallEstablished can fire before SetCustomerAccepted, so audio is still discarded at
            // this point.
            CallEstablished?.Invoke(WhatsAppCallId);
        }

        private void OnWebRtcDisconnected()
        {
            _logger.Debug("WebRTC audio disconnected for outgoing WhatsApp call {CallId} to {ToNumber} - ending call.", WhatsAppCallId, ToNumber);
            _webRtcConnected = false;
            // Both this and a PBX hang-up raise CallEnded, so subscribers can see it twice for one
            // call.
            CallEnded?.Invoke(WhatsAppCallId);
        }

        private void OnConnectionStateChanged(WebRtcNativeSharp.Models.ConnectionState state)
        {
            _logger.Debug("WebRTC connection state for outgoing call {CallId} to {ToNumber}: {State}", WhatsAppCallId, ToNumber, state);
        }

        private void OnWebRtcAudioReceived(short[] pcmData)
        {
            try
            {
                // WhatsApp audio is dropped until the customer has accepted the call.
                if (!_customerAccepted)
                    return; // discard audio until the customer has accepted the call
                if (_pbxClient == null)
                    return;

                // Each sample takes two bytes. A 960-sample frame fills 1920 bytes, so frames over
                // 960 samples do not fit the buffer and fail here; the exception is only logged.
                EndianConverter.ShortToByteLittleEndian(pcmData, _audioReceivePacket.Payload);
                // The length given to the PBX is the actual frame size (samples × 2), tagged as 48
                // kHz PCM.
                _pbxClient.SendAudio(_audioReceivePacket, (uint)(pcmData.Length * 2), PelvoNiaConstants.Pcm48kHzFormat.FormatID);
            }
            catch (Exception e)
            {
                _logger.Debug("Audio Meta→PBX error: {Message}", e.Message);
            }
        }

        private void OnPbxCallAnswered(Guid pbxClientId)
        {
        }

        /// <summary>The PBX line of this call was hung up.</summary>
        private void OnPbxCallEnded(Guid pbxClientId)
        {
            _logger.Debug("PBX line for outgoing WhatsApp call {CallId} to {ToNumber} was hung up.", WhatsAppCallId, ToNumber);
            CallEnded?.Invoke(WhatsAppCallId);
        }

        private void OnPbxAudioStreamingInfoUpdated(Guid pbxClientId)
        {
            // Read twice without a local copy, so the info is assumed to stay non-null between the
            // check and the call.
            if (_pbxClient?.AudioStreamingInfo != null)
                AudioStateChanged?.Invoke(WhatsAppCallId, _pbxClient.AudioStreamingInfo.AudioStatus);
        }

        /// <summary>
        /// The customer has accepted the call - from now on audio received from WhatsApp is
        /// forwarded to the PBX line. Audio arriving before this is discarded.
        /// </summary>
        public void SetCustomerAccepted()
        {
            _customerAccepted = true;
            _logger.Debug("Audio forwarding enabled for outgoing WhatsApp call {CallId} to {ToNumber}.", WhatsAppCallId, ToNumber);
        }
    }
}
