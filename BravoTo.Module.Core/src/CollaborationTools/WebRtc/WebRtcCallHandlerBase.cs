/*
 * Shared base for WebRTC call handlers. The constructor adds call and device properties to the
 * logger, builds a native WebRTC client from the settings through WebRtcClientBuilder, and sets it
 * to receive I420 video with no scaling in either direction. Derived handlers implement
 * signalling, PBX call setup and termination. This class provides statistics read fresh from the
 * client, forwards local video to the remote peer, and offers close and dispose helpers that share
 * one lock. Talkback and on-air state are held here and change only through UpdateOnAirState,
 * which also raises OnAirStateChanged.
 */
using BravoTo.Module.GarvidexTHPbx.Client;
using BravoTo.Module.GarvidexTHPbx.Constants;
using BravoTo.Module.PelvoNia.Models;
using BravoTo.Module.Common.ExtensionMethods;
using BravoTo.Module.Core.Models;
using BravoTo.Module.Core.Models.EventArgs;
using BravoTo.Module.Core.Ndi;
using BravoTo.Module.Core.Services.VideoLicense;
using BravoTo.Module.Domain.Enums;
using BravoTo.Module.WebRtc;
using Newtonsoft.Json;
using Serilog;
using SIPSorcery.Net;
using SIPSorceryMedia.Abstractions;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using WebRtcNativeSharp.Models;

namespace BravoTo.Module.Core.CollaborationTools.WebRtc
{
    /// <summary>
    /// Only OnAirStateChanged is implemented here; every other event and the signalling, call and
    /// quality methods are left to derived handlers.
    /// </summary>
    internal abstract class WebRtcCallHandlerBase : IWebRtcCallHandler
    {
        #region private members

        protected readonly IWebRtcClient _webRtcClient;
        protected readonly WebRtcSessionInfo _sessionInfo;
        protected readonly WebRtcClientSettingsInfo _clientSettings;
        protected readonly IVideoLicenseState _videoLicenseState;
        protected readonly INdiStreamingService _ndiService;
        /// <summary>
        /// One buffer reused for the life of the handler; UpdateVideoReceiveBuffer overwrites every
        /// field for each received frame, so it only describes the latest frame.
        /// </summary>
        protected readonly VideoBuffer _videoReceiveBuffer;
        protected ILogger _logger;

        protected AudioFormat _pbxFormat;
        /// <summary>
        /// Set to true only after Close returns without an exception, inside the lock. If Close
        /// throws, it stays false and a later CloseWebRtcConnection call tries again.
        /// </summary>
        private bool _webRtcConnectionClosed;

        #endregion


        #region properties

        /// <summary>
        /// This call id is the same that is used in the call manager object.
        /// </summary>
        public string CallId { get; private set; }

        /// <summary>
        /// For logging and statistic purposes.
        /// </summary>
        public string ClientDeviceName => _sessionInfo.Device.Name;

        /// <summary>
        /// For logging and statistic purposes.
        /// </summary>
        public int ClientStudio => _sessionInfo.Device.Studio;

        public WebRtcSessionInfo SessionInfo => _sessionInfo;

        public WebRtcClientSettingsInfo ClientSettings => _clientSettings;

        public abstract int[] ClientAccountIndices { get; }

        /// <summary>
        /// Holds the default value until UpdateOnAirState runs for the first time.
        /// </summary>
        public PelvoNia.Models.LineAudioStatus OnAirState { get; private set; }

        #endregion

        #region events

        public abstract event Action<string, int> CallAdded;

        public abstract event Action<string, int> PbxCallTargetBusy;

        public abstract event Action<string> CallEnded;

        public event Action<string, LineAudioStatus> OnAirStateChanged;

        public abstract event Action<string, RTCSessionDescriptionInit> WebRtcDescription;

        public abstract event Action<string, RTCIceCandidate> WebRtcIceCandidate;

        public abstract event Action<string> ConnectionEstablished;

        public abstract event Action<CollaborationToolVideoReceivedEventArgs> VideoReceived;

        #endregion


        public WebRtcCallHandlerBase(string callId, WebRtcSettings settings, WebRtcSessionInfo sessionInfo, WebRtcClientSettingsInfo clientSettings, IVideoLicenseState videoLicenseState, INdiStreamingService ndiService, ILogger logger)
        {
            // Every log entry from this handler carries these properties. sessionInfo.Device is
            // dereferenced here, so a session without a device fails before any field is assigned.
            _logger = logger.ForContext("WebRtcCallId", callId)
                            .ForContext("WebRtcLinkId", sessionInfo.Id)
                            .ForContext("WebRtcLinkLabel", sessionInfo.Label)
                            .ForContext("DeviceName", sessionInfo.Device.Name)
                            .ForContext("Studio", sessionInfo.Device.Studio);
            CallId = callId;
            _sessionInfo = sessionInfo;
            _clientSettings = clientSettings;
            _videoLicenseState = videoLicenseState;
            _ndiService = ndiService;

            // The client must exist before the receive-format and scaling calls below, which
            // configure it.
            _webRtcClient = CreateWebRtcClient(settings);

            _videoReceiveBuffer = new VideoBuffer();

            _webRtcClient.SetVideoReceiveFormat(VideoFormatType.I420); //the remote client will always send its video data in i420 format to avoid color space issues
            // With scaling off in both directions, sent and received frames keep the resolution
            // they arrive with.
            _webRtcClient.SetScaleDownSendVideo(false);
            _webRtcClient.SetScaleDownReceivedVideo(false);

            // Both values start at 0, so IsTalkbackActive reports 0 until the first
            // UpdateOnAirState.
            TalkbackIndex = 0;
            TalkbackChannel = 0; // Set Talkback channel to 0 (current channel),  Controller would change based on switch/intercom selection
        }

        #region public methods

        public abstract void Terminate();

        public abstract void EndCall();

        public abstract void RequestVideoKeyFrame();

        public abstract Task SetWebRtcDescription(RTCSessionDescriptionInit description);

        public abstract void SetWebRtcIceCandidate(RTCIceCandidateInit candidate);

        public abstract Task StartPbxCall(IEnumerable<IPbxClient> pbxClients);

        public abstract void SetRemoteQuality(byte remoteQualityBits);

        /// <summary>
        /// Audio and video figures come from a single GetStats snapshot, so both halves describe
        /// the same moment. Each call queries the client again.
        /// </summary>
        public MediaStatistics GetMediaStats()
        {
            var stats = _webRtcClient.GetStats();
            var mediaStats = new MediaStatistics()
            {
                AudioStatistics = new CommonMediaStatistics()
                {
                    PacketsReceived = stats.InboundAudioStats.PacketsReceived,
                    PacketsSent = stats.OutboundAudioStats.PacketsSent,
                    InboundBitRatePerSecond = (uint)stats.InboundAudioStats.BytesReceivedInBitsPerSecond,
                    OutboundBitRatePerSecond = (uint)stats.OutboundAudioStats.BytesSentInBitsPerSecond
                },
                VideoStatistics = new CommonMediaStatistics()
                {
                    PacketsReceived = stats.InboundVideoStats.PacketsReceived,
                    PacketsSent = stats.OutboundVideoStats.PacketsSent,
                    InboundBitRatePerSecond = (uint)stats.InboundVideoStats.BytesReceivedInBitsPerSecond,
                    OutboundBitRatePerSecond = (uint)stats.OutboundVideoStats.BytesSentInBitsPerSecond
                }
            };
            return mediaStats;
        }

        /// <summary>
        /// Same audio counters as GetMediaStats, plus the raw inbound and outbound audio stats
        /// objects for callers that need more detail.
        /// </summary>
        public WebRtcAudioStatistics GetAudioStats()
        {
            var stats = _webRtcClient.GetStats();
            return new WebRtcAudioStatistics()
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
        /// Adds frame size and frame rate in each direction to the packet and bitrate figures,
        /// taken from one snapshot.
        /// </summary>
        public WebRtcVideoStatistics GetVideoStats()
        {
            var stats = _webRtcClient.GetStats();
            return new WebRtcVideoStatistics()
            {
                PacketsReceived = stats.InboundVideoStats.PacketsReceived,
                PacketsSent = stats.OutboundVideoStats.PacketsSent,
                InboundBitRatePerSecond = (uint)stats.InboundVideoStats.BytesReceivedInBitsPerSecond,
                OutboundBitRatePerSecond = (uint)stats.OutboundVideoStats.BytesSentInBitsPerSecond,
                InboundFrameWidth = stats.InboundVideoStats.FrameWidth,
                InboundFrameHeight = stats.InboundVideoStats.FrameHeight,
                OutboundFrameWidth = stats.OutboundVideoStats.FrameWidth,
                OutboundFrameHeight = stats.OutboundVideoStats.FrameHeight,
                InboundFramesPerSecond = stats.InboundVideoStats.FramesPerSecond,
                OutboundFramesPerSecond = stats.OutboundVideoStats.FramesPerSecond,
                InboundStats = stats.InboundVideoStats,
                OutboundStats = stats.OutboundVideoStats
            };
        }

        /// <summary>
        /// Reads the codec of the inbound stream, meaning what the remote peer sends, and leaves
        /// the mapping to WebRtcAudioCodecMapper.
        /// </summary>
        public GarvidexAudioCodec GetWebRtcAudioCodec()
        {
            var stats = _webRtcClient.GetStats().InboundAudioStats;
            return WebRtcAudioCodecMapper.ToGarvidexAudioCodec(stats.Codec);
        }

        public GarvidexVideoCodec GetWebRtcVideoCodec()
        {
            var stats = _webRtcClient.GetStats().InboundVideoStats;
            // Any codec other than H264, VP8 or VP9 maps to NotSet.
            switch(stats.Codec)
            {
                case VideoCodec.H264:
                    return GarvidexVideoCodec.H264;
                case VideoCodec.VP8:
                    return GarvidexVideoCodec.VP8;
                case VideoCodec.VP9:
                    return GarvidexVideoCodec.VP9;
                default:
                    return GarvidexVideoCodec.NotSet;
            }
        }

        /// <summary>
        /// Frames are dropped without notice when the session has no video support or the format is
        /// not I420, NV12 or UYVY. For the planar formats the width is passed as the stride. UYVY
        /// passes the buffer's own Stride because each pixel takes 2 bytes: a 1920-wide frame has
        /// 3840-byte rows.
        /// </summary>
        public void SendVideoToRemoteClient(VideoBuffer videoBuffer)
        {
            if (!_sessionInfo.VideoSupport)
                return;

            if (videoBuffer.Format == VideoFormat.I420)
            {
                _webRtcClient.SendI420Video(videoBuffer.Data, videoBuffer.DataSize, videoBuffer.Width, videoBuffer.Height, videoBuffer.Width);
            }
            else if (videoBuffer.Format == VideoFormat.NV12)
            {
                _webRtcClient.SendNV12Video(videoBuffer.Data, videoBuffer.DataSize, videoBuffer.Width, videoBuffer.Height, videoBuffer.Width);
            }
            else if (videoBuffer.Format == VideoFormat.UYVY)
            {
                _webRtcClient.SendUYVYVideo(videoBuffer.Data, videoBuffer.DataSize, videoBuffer.Width, videoBuffer.Height, videoBuffer.Stride);
            }
        }

        #endregion

        #region protected methods

        /// <summary>
        /// Serializes the client statistics and logs them before Close, while the client is still
        /// open. A failure there is swallowed so it can never stop Close from running. The outer
        /// catch also swallows Close failures, leaving the closed flag false.
        /// </summary>
        protected void CloseWebRtcConnection()
        {
            lock (_webRtcClientLock)
            {
                try
                {
                    if (!_webRtcConnectionClosed)
                    {
                        string statisticsJson = string.Empty;
                        try
                        {
                            statisticsJson = JsonConvert.SerializeObject(_webRtcClient.GetStats(), Formatting.Indented);
                            _logger.Information($"WebRTC client connection statistics:\nCallId: {CallId}\nDeviceName: {ClientDeviceName}\nStudio: {ClientStudio}\n{statisticsJson}");
                        }
                        catch (Exception) { }
                        _webRtcClient.Close();
                        _webRtcConnectionClosed = true;
                    }
                }
                catch(Exception) { }
            }
        }

        /// <summary>
        /// CloseWebRtcConnection takes and releases the lock on its own. Dispose then takes it
        /// again and runs even if closing failed. A dispose failure is logged as a warning, not
        /// thrown.
        /// </summary>
        protected void DisposeWebRtcConnection()
        {
            CloseWebRtcConnection();
            lock (_webRtcClientLock)
            {
                try
                {
                    _webRtcClient.Dispose();
                }
                catch (Exception ex)
                {
                    _logger.Warning(ex, "Failed to dispose WebRTC client.");
                }
            }
        }

        /// <summary>
        /// Builds a new list on each call, with 48 kHz PCM first and then the common formats in
        /// their listed order.
        /// </summary>
        protected IEnumerable<AudioFormat> GetPbxAudioFormats()
        {
            var formats = new List<AudioFormat>() { PelvoNiaConstants.Pcm48kHzFormat }; //prefer 48khz audio for better sound quality
            formats.AddRange(PelvoNiaConstants.CommonAudioFormats);
            return formats;
        }

        /// <summary>
        /// Worked example: FullName null, Label empty and Email set gives the email. If all three
        /// are null or empty, the result is "WebRtc Call".
        /// </summary>
        protected string GetFromName()
        {
            string fullName = SessionInfo.FullName;
            if (String.IsNullOrEmpty(fullName))
                fullName = SessionInfo.Label; //if full name is missing fall back to username.
            if (String.IsNullOrEmpty(fullName))
                fullName = SessionInfo.Email; //if username is missing fall back to email.
            if (String.IsNullOrEmpty(fullName))
                fullName = "WebRtc Call"; //if also email is missing then just set a default name.
            return fullName;
        }

        /// <summary>
        /// Matching is case-sensitive. Any other value, including null, "Offer" or "", falls back
        /// to answer.
        /// </summary>
        protected RTCSdpType GetSdpType(string type)
        {
            switch (type)
            {
                case "offer":
                    return RTCSdpType.offer;
                case "answer":
                    return RTCSdpType.answer;
                case "pranswer":
                    return RTCSdpType.pranswer;
                case "rollback":
                    return RTCSdpType.rollback;
                default:
                    return RTCSdpType.answer;
            }
        }

        /// <summary>
        /// The stride is taken as the frame width. Any format other than I420 or NV12 is also
        /// labelled I420.
        /// </summary>
        protected void UpdateVideoReceiveBuffer(BravoTo.Module.WebRtc.Models.VideoFrameBuffer frame)
        {
            int stride = frame.Width;

            _videoReceiveBuffer.Width = frame.Width;
            _videoReceiveBuffer.Height = frame.Height;
            _videoReceiveBuffer.Stride = stride;
            _videoReceiveBuffer.Data = frame.DataPtr;
            _videoReceiveBuffer.DataSize = frame.DataSize;
            _videoReceiveBuffer.Format = frame.Format == VideoFormatType.I420 ? VideoFormat.I420 : (frame.Format == VideoFormatType.NV12 ? VideoFormat.NV12 : VideoFormat.I420);
        }

        /// <summary>
        /// Returns the format the given PBX client reports as in use, converted to AudioFormat.
        /// </summary>
        protected AudioFormat GetPbxFormat(IPbxClient pbxClient)
        {
            return pbxClient.GetUsedAudioFormat().ToAudioFormat();
        }

        protected void UpdateOnAirState(AudioStreamingInfo audioStreamingInfo)
        {
            // The index becomes 1 whenever TalkbackActive is anything other than false.
            TalkbackIndex = audioStreamingInfo.TalkbackActive != false ? 1 : 0;
            TalkbackChannel = audioStreamingInfo.TalkbackChannel;
            // The state is stored before the event fires, so handlers that read OnAirState or the
            // talkback getters see the new values.
            OnAirState = audioStreamingInfo.AudioStatus;
            OnAirStateChanged?.Invoke(CallId, audioStreamingInfo.AudioStatus);
        }

        #endregion

        #region private methods

        /// <summary>
        /// Instance field, initialized before the constructor body runs. It serializes close and
        /// dispose across threads.
        /// </summary>
        private readonly object _webRtcClientLock = new object();

        /// <summary>
        /// Settings values pass straight to the builder; empty STUN, TURN or port settings become
        /// null configuration there.
        /// </summary>
        private IWebRtcClient CreateWebRtcClient(WebRtcSettings settings)
        {
            var builder = new WebRtcClientBuilder();
            return builder.AddStunServer(settings.StunServer)
                           .AddTurnServer(settings.TurnServers)
                           .AddRtpPortSettings(settings.RtpPortSettings)
                           .SetMaxReceiveVideoBitrateInKbits(settings.MaxVideoReceiveBitrateInKbits)
                           .Build();
        }

        #endregion

        #region Talkback control
        /// <summary>
        /// Only 0 or 1 once set through UpdateOnAirState.
        /// </summary>
        public int TalkbackIndex { get; private set; }

        public int TalkbackSlider { get; private set; }

        public int TalkbackChannel { get; private set; }

        /// <summary>
        /// Empty here; handlers that own lines override it. Talkback state changes only through
        /// UpdateOnAirState.
        /// </summary>
        public virtual void SetTalkbackActive(int talkbackIndex)
        { }

        /// <summary>
        /// Any nonzero TalkbackIndex reports as 1.
        /// </summary>
        public int IsTalkbackActive()
        {
            return TalkbackIndex == 0 ? 0 : 1;
        }

        /// <summary>
        /// Empty here, like SetTalkbackActive, for derived handlers to override.
        /// </summary>
        public virtual void SetTalkbackSlider(int talkbackSlider)
        { }

        public int GetTalkbackSlider()
        {
            return TalkbackSlider;
        }

        /// <summary>
        /// Returns the channel from the last UpdateOnAirState, or 0 before the first one.
        /// </summary>
        public int GetTalkbackChannel()
        {
            return TalkbackChannel;
        }
        #endregion
    }
}
