/*
 * Wraps one SIPSorcery user agent as a single PBX line that places, receives, answers, rejects and
 * ends calls, and raises an event for each outcome. Call control flows from the public methods
 * into the SIPUserAgent. Incoming requests arrive through ProcessIncomingRequest, and agent
 * callbacks come back through the private On handlers. One 32-bit value, _rtpHeaderSsrcId, carries
 * connection mode, talkback and quality bits to the far end by being written as the SSRC of the
 * local audio track: the setters update it and stamp it into the active RTP session, and every
 * send stamps it again. In the other direction, the SSRC of each received packet is decoded into
 * AudioStreamingInfo, and the outgoing value returns to its initial constant whenever a call is
 * hung up or cancelled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Timers;
using Serilog;
using SIPSorcery.Net;
using SIPSorcery.Sys;
using SIPSorcery.SIP;
using SIPSorcery.SIP.App;
using SIPSorceryMedia.Abstractions;
using BravoTo.Module.PelvoNia.Models;
using BravoTo.Module.Common.Helpers;
using BravoTo.Module.GarvidexTHPbx.Models;

namespace BravoTo.Module.GarvidexTHPbx.Client
{
    /// <summary>
    /// Holds at most one call at a time, because all calls go through one user agent; while that
    /// agent reports any call activity, HandleInviteRequest answers new INVITEs with busy.
    /// </summary>
    internal class PbxClient : IPbxClient, IDisposable
    {
        private readonly ILogger _logger;
        private readonly SIPURI _externalCallUri;
        private readonly SIPTransport _sipTransport;
        private readonly LicenseInfo _licenseInfo;
        /// <summary>
        /// A repeating System.Timers.Timer: RestartRegistrationTimer sets its period, and each
        /// elapse raises RegistrationTimeout until it is restarted or disposed.
        /// </summary>
        private readonly Timer _registrationTimer;
        private readonly SIPUserAgent _userAgent;
        /// <summary>
        /// Fed with payload byte counts on each send; its receive counterpart is fed on each
        /// received packet, and GetAudioDataRates reads both averages.
        /// </summary>
        private readonly DataRateCalculator _txAudioRateCalculator;
        private readonly DataRateCalculator _rxAudioRateCalculator;
        /// <summary>
        /// Set by HandleInviteRequest to the accepted incoming INVITE and replaced by the next
        /// accepted one; AnswerCall, RejectCall and DropCall act on it.
        /// </summary>
        private SIPServerUserAgent _userAgentServer;

        /// <summary>
        /// Starting SSRC has only bit 24 set, with all mode, talkback and quality fields zero; it
        /// is restored when a call ends or is cancelled.
        /// </summary>
        private const uint RtpSsrcInitialValue = 0x01000000;
        /// <summary>
        /// Outgoing SSRC layout used by the setters: bits 0-3 connection mode, bit 4 WebRTC
        /// dual-channel flag, bits 10-15 remote quality, bits 16-18 talkback slider, bit 19
        /// talkback active, bits 20-23 talkback channel.
        /// </summary>
        private const uint RtpSsrcConnectionModeMask = 0x0000000F;
        private const int RtpSsrcWebRtcDualChannelBit = 4;
        private const int RtpSsrcTalkbackShift = 20;
        private const uint RtpSsrcTalkbackValueMask = 0x0F;
        private const int RtpSsrcTalkbackActiveBit = 19;
        private const int RtpSsrcTalkbackSliderShift = 16;
        private const uint RtpSsrcTalkbackSliderMask = 0x07;
        private const int RtpSsrcRemoteQualityShift = 10;
        private const uint RtpSsrcRemoteQualityMask = 0x3F;
        /// <summary>
        /// The received SSRC is read with these two fields, bits 8-9 for line audio status and bits
        /// 0-7 for its value, plus the same talkback fields as the outgoing layout.
        /// </summary>
        private const int RtpSsrcLineAudioStatusShift = 8;
        private const uint RtpSsrcLineAudioStatusMask = 0x03;
        private const uint RtpSsrcAudioStatusValueMask = 0xFF;

        /// <summary>
        /// Kept apart from the SSRC bits so that CreateCall can pick the call path header; it keeps
        /// its value through the SSRC reset at call end.
        /// </summary>
        private PbxConnectionMode _connectionMode;
        /// <summary>
        /// Current outgoing SSRC; while a call is up, each change is also written into the
        /// session's local audio track.
        /// </summary>
        private uint _rtpHeaderSsrcId = RtpSsrcInitialValue;
        private string _whatsAppCallId = string.Empty;

        public event PbxFunctionDelegates.PbxIncomingCallDelegate IncomingCall;
        public event PbxFunctionDelegates.PbxUpdatedCallDelegate CallAnsweredByRemote;
        public event PbxFunctionDelegates.PbxUpdatedCallDelegate CallEnded;
        public event PbxFunctionDelegates.PbxUpdatedCallDelegate OutgoingCallCreated;
        public event PbxFunctionDelegates.PbxUpdatedCallDelegate CallFailed;
        public event PbxFunctionDelegates.PbxUpdatedCallDelegate CallTargetBusy;
        public event PbxFunctionDelegates.PbxRegistrationTimeout RegistrationTimeout;
        public event PbxFunctionDelegates.PbxAudioReceivedDelegate AudioReceived;
        public event PbxFunctionDelegates.PbxAudioStreamingInfoUpdatedDelegate AudioStreamingInfoUpdated;
        public event Action StudiosUpdated;
        public event Action NdiExtensionStudiosUpdated;

        public Guid Id { get; }
        public int AccountIndex { get; }
        public int DefaultStudio { get; }
        public IEnumerable<int> AllStudios { get; private set; }
        public IEnumerable<int> NdiExtensionStudios { get; private set; }
        public int CurrentStudio { get; private set; }
        public string DeviceName { get; }
        /// <summary>
        /// True only when the agent is neither in a call nor placing, ringing or hanging one up.
        /// </summary>
        public bool IsAvailable => !_userAgent.IsCallActive
                                   && !_userAgent.IsCalling
                                   && !_userAgent.IsHangingUp
                                   && !_userAgent.IsRinging;
        public LicenseInfo LicenseInfo => _licenseInfo;
        public bool EnableWebRtc => _licenseInfo.EnableWebRtc;
        public bool EnableMicrosoftTeams => _licenseInfo.EnableMicrosoftTeams;
        public bool EnableWhatsApp => _licenseInfo.EnableWhatsApp;
        public AudioStreamingInfo AudioStreamingInfo { get; private set; } = new AudioStreamingInfo { AudioStatus = LineAudioStatus.Disconnected };

        public IPEndPoint RemoteEndPoint
        {
            get
            {
                // Only a host of the form address:port yields an endpoint, so a host ending in
                // :5070 gives port 5070. A host without a port, or an IPv6 literal whose colons
                // split into more than two parts, gives null, and IPAddress.Parse throws if the
                // first part is a host name.
                var split = _externalCallUri.Host.Split(':');
                if (split.Length == 2)
                {
                    return new IPEndPoint(IPAddress.Parse(split[0]), int.Parse(split[1]));
                }

                return null;
            }
        }

        public PbxClient(
            Guid id,
            int accountIndex,
            int studio,
            IEnumerable<int> allStudios,
            IEnumerable<int> ndiExtensionStudios,
            string deviceName,
            string extAddress,
            SIPTransport sipTransport,
            IPAddress localServerAddress,
            LicenseInfo licenseInfo,
            ILogger logger)
        {
            // Every outgoing call is sent to this URI, and RemoteEndPoint reads its host.
            _externalCallUri = SIPURI.ParseSIPURIRelaxed(extAddress);
            _sipTransport = sipTransport;
            _licenseInfo = licenseInfo;
            _registrationTimer = new Timer();
            _userAgent = new SIPUserAgent(sipTransport, null);
            _txAudioRateCalculator = new DataRateCalculator();
            _rxAudioRateCalculator = new DataRateCalculator();

            Id = id;
            AccountIndex = accountIndex;
            DefaultStudio = studio;
            AllStudios = allStudios;
            // An empty studio list is replaced by the default studio alone, so AllStudios is not
            // empty after construction.
            if (!allStudios.Any())
            {
                AllStudios = new List<int> { studio };
            }

            DeviceName = deviceName;
            _logger = logger
                .ForContext("Id", Id)
                .ForContext("AccountIndex", AccountIndex)
                .ForContext("Studios", AllStudios)
                .ForContext("DeviceName", DeviceName);

            // The NDI list is cut to the licensed count, keeping the first entries in the given
            // order: with a count of 2, studios 4, 9, 6 become 4, 9.
            if (licenseInfo.NdiExtensionCount < ndiExtensionStudios.Count())
            {
                ndiExtensionStudios = ndiExtensionStudios.Take(licenseInfo.NdiExtensionCount).ToList();
            }

            NdiExtensionStudios = ndiExtensionStudios;

            // These handlers are detached in Dispose; the timer handler and the five agent events
            // must be kept in step in both places.
            _registrationTimer.Elapsed += OnRegistrationTimeout;
            _userAgent.ClientCallRinging += OnClientCallRinging;
            _userAgent.ClientCallFailed += OnClientCallFailed;
            _userAgent.ClientCallAnswered += OnClientCallAnswered;
            _userAgent.OnCallHungup += OnCallHungup;
            _userAgent.ServerCallCancelled += OnServerCallCancelled;
        }

        /// <summary>
        /// Stops the timer and detaches the handlers, so no further events reach subscribers after
        /// disposal.
        /// </summary>
        public void Dispose()
        {
            _registrationTimer.Elapsed -= OnRegistrationTimeout;
            _registrationTimer.Stop();
            _registrationTimer.Close();
            _registrationTimer.Dispose();

            _userAgent.ClientCallRinging -= OnClientCallRinging;
            _userAgent.ClientCallFailed -= OnClientCallFailed;
            _userAgent.ClientCallAnswered -= OnClientCallAnswered;
            _userAgent.OnCallHungup -= OnCallHungup;
            _userAgent.ServerCallCancelled -= OnServerCallCancelled;
        }

        /// <summary>
        /// Stopping before setting Interval restarts the countdown, so each call postpones the next
        /// RegistrationTimeout by a full period. System.Timers.Timer rejects an interval of zero or
        /// less, so seconds must be at least one.
        /// </summary>
        public void RestartRegistrationTimer(long seconds)
        {
            _registrationTimer.Stop();
            _registrationTimer.Interval = TimeSpan.FromSeconds(seconds).TotalMilliseconds;
            _registrationTimer.Start();
        }

        /// <summary>
        /// Raises StudiosUpdated and returns true only when the set differs. Both sides are sorted
        /// and compared element by element, so order is ignored but duplicates count: {3,1} equals
        /// {1,3}, while {1,1,3} differs from {1,3}. Empty input is refused and leaves the list as
        /// it was.
        /// </summary>
        public bool UpdateAllStudios(IEnumerable<int> studios)
        {
            if (!studios.Any())
            {
                return false;
            }

            if (!AllStudios.OrderBy(s => s).SequenceEqual(studios.OrderBy(s => s)))
            {
                // The caller's sequence is stored as given, so a lazy sequence is enumerated again
                // on each later read.
                AllStudios = studios;
                StudiosUpdated?.Invoke();
                return true;
            }

            return false;
        }

        /// <summary>
        /// Unlike UpdateAllStudios, this method accepts an empty list, which clears the NDI studios
        /// when the current list is not already empty.
        /// </summary>
        public bool UpdateNdiExtensionStudios(IEnumerable<int> studios)
        {
            if (_licenseInfo.NdiExtensionCount < studios.Count())
            {
                // Take keeps the first licensed entries in caller order: with a count of 1,
                // studios 8, 2 become 8.
                studios = studios.Take(_licenseInfo.NdiExtensionCount);
            }

            if (!NdiExtensionStudios.OrderBy(s => s).SequenceEqual(studios.OrderBy(s => s)))
            {
                NdiExtensionStudios = studios;
                NdiExtensionStudiosUpdated?.Invoke();
                return true;
            }

            return false;
        }

        /// <summary>
        /// The enum value is cut to its low four bits before it is written to bits 0-3. Switching
        /// to any mode other than WebRtcDualChannel also clears bit 4.
        /// </summary>
        public void SetConnectionMode(PbxConnectionMode connectionMode)
        {
            _connectionMode = connectionMode;

            _rtpHeaderSsrcId &= ~RtpSsrcConnectionModeMask;
            _rtpHeaderSsrcId |= (uint)connectionMode & RtpSsrcConnectionModeMask;

            if (connectionMode != PbxConnectionMode.WebRtcDualChannel)
            {
                SetWebRtcDualChannelFlag(false);
            }

            // Without an active audio call, the new value is only kept; it is applied when
            // CreateRtpSession builds the next session.
            if (TryGetUserAgentMediaSession(out var rtpSession))
            {
                SetRtpHeaderSsrcIdInRtpSession(rtpSession);
            }
        }

        /// <summary>
        /// Bit 4 is the value 16, so setting it on the initial 0x01000000 gives 0x01000010.
        /// </summary>
        public void SetWebRtcDualChannelFlag(bool isActive)
        {
            if (isActive)
            {
                _rtpHeaderSsrcId |= (1U << RtpSsrcWebRtcDualChannelBit);
            }
            else
            {
                _rtpHeaderSsrcId &= ~(1U << RtpSsrcWebRtcDualChannelBit);
            }

            if (TryGetUserAgentMediaSession(out var rtpSession))
            {
                SetRtpHeaderSsrcIdInRtpSession(rtpSession);
            }
        }

        /// <summary>
        /// Example: value 5 clears bits 20-23 and writes 0x00500000, turning 0x01000000 into
        /// 0x01500000; value 17 keeps only its low four bits and stores 1.
        /// </summary>
        public void SetTalkbackChannel(int value)
        {
            _rtpHeaderSsrcId &= ~(RtpSsrcTalkbackValueMask << RtpSsrcTalkbackShift);
            _rtpHeaderSsrcId |= ((uint)(value & (int)RtpSsrcTalkbackValueMask)) << RtpSsrcTalkbackShift;

            if (TryGetUserAgentMediaSession(out var rtpSession))
            {
                SetRtpHeaderSsrcIdInRtpSession(rtpSession);
            }
        }

        /// <summary>
        /// Reads back the outgoing field; the value last received from the far end is in
        /// AudioStreamingInfo instead.
        /// </summary>
        public int GetTalkbackChannel()
        {
            return (int)(_rtpHeaderSsrcId >> RtpSsrcTalkbackShift) & (int)RtpSsrcTalkbackValueMask;
        }

        /// <summary>
        /// Bit 19 is 0x00080000; setting it on the initial value gives 0x01080000.
        /// </summary>
        public void SetTalkbackActive(bool isActive)
        {
            if (isActive)
            {
                _rtpHeaderSsrcId |= (1U << RtpSsrcTalkbackActiveBit);
            }
            else
            {
                _rtpHeaderSsrcId &= ~(1U << RtpSsrcTalkbackActiveBit);
            }

            if (TryGetUserAgentMediaSession(out var rtpSession))
            {
                SetRtpHeaderSsrcIdInRtpSession(rtpSession);
            }
        }

        public bool IsTalkbackActive()
        {
            return (_rtpHeaderSsrcId & (1U << RtpSsrcTalkbackActiveBit)) != 0;
        }

        /// <summary>
        /// Only three bits are kept, so values 0-7 survive and 9 is stored as 1.
        /// </summary>
        public void SetTalkbackSlider(int value)
        {
            _rtpHeaderSsrcId &= ~(RtpSsrcTalkbackSliderMask << RtpSsrcTalkbackSliderShift);
            _rtpHeaderSsrcId |= ((uint)(value & (int)RtpSsrcTalkbackSliderMask)) << RtpSsrcTalkbackSliderShift;

            if (TryGetUserAgentMediaSession(out var rtpSession))
            {
                SetRtpHeaderSsrcIdInRtpSession(rtpSession);
            }
        }

        public int GetTalkbackSlider()
        {
            return (int)(_rtpHeaderSsrcId >> RtpSsrcTalkbackSliderShift) & (int)RtpSsrcTalkbackSliderMask;
        }

        /// <summary>
        /// Only the low six bits of the byte are kept: 0x45 becomes 5, which is written as 5
        /// &lt;&lt; 10 = 0x1400.
        /// </summary>
        public void SetRemoteQuality(byte remoteQualityBits)
        {
            _rtpHeaderSsrcId &= ~(RtpSsrcRemoteQualityMask << RtpSsrcRemoteQualityShift);
            _rtpHeaderSsrcId |= (uint)(remoteQualityBits & RtpSsrcRemoteQualityMask) << RtpSsrcRemoteQualityShift;

            if (TryGetUserAgentMediaSession(out var rtpSession))
            {
                SetRtpHeaderSsrcIdInRtpSession(rtpSession);
            }
        }

        public byte GetRemoteQuality()
        {
            return (byte)((_rtpHeaderSsrcId >> RtpSsrcRemoteQualityShift) & RtpSsrcRemoteQualityMask);
        }

        /// <summary>
        /// Each send overload stamps the SSRC first, so a session created before a setter ran still
        /// sends the current bits. With no active audio call, the sample is dropped without being
        /// counted or reported.
        /// </summary>
        public void SendAudio(byte[] sample, uint durationRtpUnits)
        {
            if (TryGetUserAgentMediaSession(out var rtpSession))
            {
                SetRtpHeaderSsrcIdInRtpSession(rtpSession);
                _txAudioRateCalculator.PushBytes(sample.Length);
                rtpSession.SendAudio(durationRtpUnits, sample);
            }
        }

        /// <summary>
        /// Counts the payload size given in the packet header, where the byte-array overload counts
        /// the array length.
        /// </summary>
        public void SendAudio(RTPPacket rtpPacket, uint durationRtpUnits)
        {
            if (TryGetUserAgentMediaSession(out var rtpSession))
            {
                SetRtpHeaderSsrcIdInRtpSession(rtpSession);
                _txAudioRateCalculator.PushBytes(rtpPacket.Header.PayloadSize);
                rtpSession.SendAudio2(durationRtpUnits, rtpPacket);
            }
        }

        /// <summary>
        /// Same as the previous overload, but with an explicit payload type ID passed on with the
        /// packet.
        /// </summary>
        public void SendAudio(RTPPacket rtpPacket, uint durationRtpUnits, int payloadTypeID)
        {
            if (TryGetUserAgentMediaSession(out var rtpSession))
            {
                SetRtpHeaderSsrcIdInRtpSession(rtpSession);
                _txAudioRateCalculator.PushBytes(rtpPacket.Header.PayloadSize);
                rtpSession.SendAudio2(durationRtpUnits, rtpPacket, payloadTypeID);
            }
        }

        /// <summary>
        /// Returns an empty format object, not null, when no call is active or the media session is
        /// not an RTPSession.
        /// </summary>
        public SDPAudioVideoMediaFormat GetUsedAudioFormat()
        {
            if (_userAgent.IsCallActive
                && _userAgent.MediaSession is RTPSession rtpSession)
            {
                return rtpSession.AudioStream.GetSendingFormat();
            }

            return new SDPAudioVideoMediaFormat();
        }

        /// <summary>
        /// Both values are the calculators' averages over the byte counts pushed by the send
        /// methods and by RtpPacketReceived.
        /// </summary>
        public void GetAudioDataRates(out long txInBitsPerSecond, out long rxInBitsPerSecond)
        {
            rxInBitsPerSecond = _rxAudioRateCalculator.AvgRateInBitPerSecond;
            txInBitsPerSecond = _txAudioRateCalculator.AvgRateInBitPerSecond;
        }

        /// <summary>
        /// Builds the session for one call: a send-and-receive audio track limited to the given
        /// formats, the handlers for received packets and timeouts, and the current SSRC on the
        /// local track.
        /// </summary>
        private RTPSession CreateRtpSession(IEnumerable<SDPAudioVideoMediaFormat> supportedAudioFormats)
        {
            var rtpSession = new RTPSession(false, false, false);

            // Each packet first updates the receive rate and AudioStreamingInfo and is then passed
            // on through AudioReceived, so subscribers see the decoded state before the audio.
            rtpSession.OnRtpPacketReceived += (ipEp, mediaType, packet) =>
            {
                RtpPacketReceived(packet);
                AudioReceived?.Invoke(Id, packet);
            };

            // Accepts RTP from any source endpoint, not only the one negotiated in SDP.
            rtpSession.AcceptRtpFromAny = true;
            // This handler only writes a warning; whether a dialogue exists decides which message
            // is written.
            rtpSession.OnTimeout += (mediaType) =>
            {
                if (_userAgent?.Dialogue != null)
                {
                    _logger.Warning("RTP timeout on call with {RemoteTarget}, hanging up.", _userAgent.Dialogue.RemoteTarget);
                }
                else
                {
                    _logger.Warning("RTP timeout on incomplete call, closing RTP session.");
                }
            };

            var audioTrack = new MediaStreamTrack(SDPMediaTypesEnum.audio, false, supportedAudioFormats.ToList(), MediaStreamStatusEnum.SendRecv);
            rtpSession.addTrack(audioTrack);

            // Stamped here as well as in the setters, because setters that ran before the call
            // started had no session to reach.
            SetRtpHeaderSsrcIdInRtpSession(rtpSession);

            return rtpSession;
        }

        private void RtpPacketReceived(RTPPacket packet)
        {
            _rxAudioRateCalculator.PushBytes(packet.Payload.Length);
            UpdateAudioStreamingInfo(packet.Header);
        }

        /// <summary>
        /// Example: SSRC 0x00580201 gives status 2, value 1, talkback active from bit 19, slider 0
        /// and channel 5. The shared AudioStreamingInfo object is changed in place, and the update
        /// event is raised only when a field differs, so a steady stream raises it once.
        /// </summary>
        private void UpdateAudioStreamingInfo(RTPHeader rtpHeader)
        {
            var ssrc = rtpHeader.SyncSource;
            var onAirState = (LineAudioStatus)((ssrc >> RtpSsrcLineAudioStatusShift) & RtpSsrcLineAudioStatusMask);
            var onAirStateValue = (int)(ssrc & RtpSsrcAudioStatusValueMask);

            var talkbackActive = (ssrc & (1 << RtpSsrcTalkbackActiveBit)) != 0;
            var talkbackSlider = (int)(ssrc >> RtpSsrcTalkbackSliderShift) & (int)RtpSsrcTalkbackSliderMask;
            var talkbackChannel = (int)(ssrc >> RtpSsrcTalkbackShift) & (int)RtpSsrcTalkbackValueMask;

            var stateChanged = AudioStreamingInfo.AudioStatus != onAirState
                               || AudioStreamingInfo.AudioStatusValue != onAirStateValue;
            var talkbackChanged = AudioStreamingInfo.TalkbackActive != talkbackActive
                                  || AudioStreamingInfo.TalkbackChannel != talkbackChannel
                                  || AudioStreamingInfo.TalkbackSlider != talkbackSlider;

            if (stateChanged || talkbackChanged)
            {
                AudioStreamingInfo.AudioStatus = onAirState;
                AudioStreamingInfo.AudioStatusValue = onAirStateValue;
                AudioStreamingInfo.TalkbackActive = talkbackActive;
                AudioStreamingInfo.TalkbackChannel = talkbackChannel;
                AudioStreamingInfo.TalkbackSlider = talkbackSlider;

                if (stateChanged)
                {
                    _logger.Debug("PBX audio streaming info updated. OnAirState: {OnAirState}, Value: {OnAirStateValue}", onAirState, onAirStateValue);
                }

                if (talkbackChanged)
                {
                    _logger.Debug("PBX talkback info updated. TalkbackState: {TalkbackState}, Channel: {TalkbackChannel}, Slider Value: {SliderValue}", talkbackActive ? "ON" : "OFF", talkbackChannel, talkbackSlider);
                }

                AudioStreamingInfoUpdated?.Invoke(Id);
            }
        }

        /// <summary>
        /// A session without an audio stream or local track is left unchanged, and a null session
        /// is accepted.
        /// </summary>
        private void SetRtpHeaderSsrcIdInRtpSession(RTPSession rtpSession)
        {
            if (rtpSession?.AudioStream?.LocalTrack != null)
            {
                rtpSession.AudioStream.LocalTrack.Ssrc = _rtpHeaderSsrcId;
            }
        }

        /// <summary>
        /// Succeeds only with an active call whose media session has audio and is an RTPSession;
        /// every SSRC setter and send path is gated on this check.
        /// </summary>
        private bool TryGetUserAgentMediaSession(out RTPSession rtpSession)
        {
            rtpSession = null;

            if (_userAgent.IsCallActive
                && _userAgent.MediaSession != null
                && _userAgent.MediaSession.HasAudio)
            {
                if (_userAgent.MediaSession is RTPSession session)
                {
                    rtpSession = session;
                }
            }

            return rtpSession != null;
        }

        /// <summary>
        /// A cancelled incoming call resets every outgoing SSRC field, mode bits included, before
        /// CallEnded is raised; bits 0-3 stay zero until SetConnectionMode runs again.
        /// </summary>
        private void OnServerCallCancelled(ISIPServerUserAgent uas)
        {
            _rtpHeaderSsrcId = RtpSsrcInitialValue;
            CallEnded?.Invoke(Id);
        }

        /// <summary>
        /// A ringing response on an outgoing call is reported as the call having been created.
        /// </summary>
        private void OnClientCallRinging(ISIPClientUserAgent uac, SIPResponse sipResponse)
        {
            OutgoingCallCreated?.Invoke(Id);
        }

        /// <summary>
        /// A failure without a SIP response raises no event. A 486 or 600 raises CallTargetBusy, a
        /// 603 Decline raises nothing, and any other status raises CallFailed.
        /// </summary>
        private void OnClientCallFailed(ISIPClientUserAgent uac, string errorMessage, SIPResponse sipResponse)
        {
            _logger.Debug("Client call failed: {Message}.", errorMessage);
            if (sipResponse == null)
            {
                return;
            }

            if (sipResponse.Status == SIPResponseStatusCodesEnum.BusyHere ||
                sipResponse.Status == SIPResponseStatusCodesEnum.BusyEverywhere)
            {
                CallTargetBusy?.Invoke(Id);
            }
            else if (sipResponse.Status != SIPResponseStatusCodesEnum.Decline)
            {
                CallFailed?.Invoke(Id);
            }
        }

        /// <summary>
        /// Only a 2xx answer whose content type is SDP and whose body is not blank completes the
        /// call; a 2xx with a different type or a blank body is hung up at once. A 486 raises
        /// CallTargetBusy, and any other status is ignored.
        /// </summary>
        private void OnClientCallAnswered(ISIPClientUserAgent uac, SIPResponse sipResponse)
        {
            if (sipResponse.StatusCode >= 200 && sipResponse.StatusCode <= 299)
            {
                try
                {
                    if (sipResponse.Header.ContentType != SDP.SDP_MIME_CONTENTTYPE)
                    {
                        _logger.Debug("Call was hangup as the answer response content type was not recognized: {ContentType}.", sipResponse.Header.ContentType);
                        HangUpCall();
                    }
                    else if (sipResponse.Body.IsNullOrBlank())
                    {
                        _logger.Debug("Call was hangup as the answer response had an empty SDP payload.");
                        HangUpCall();
                    }
                    else
                    {
                        CallAnsweredByRemote?.Invoke(Id);
                    }
                }
                catch (Exception e)
                {
                    // Exceptions from the checks, from the hangup or from CallAnsweredByRemote
                    // subscribers are logged and not rethrown.
                    _logger.Warning(e, "Error on answering call.");
                }
            }
            else if (sipResponse.StatusCode == (int)SIPResponseStatusCodesEnum.BusyHere)
            {
                CallTargetBusy?.Invoke(Id);
            }
        }

        private void OnCallHungup(SIPDialogue obj)
        {
            // Any hang-up, from either side, returns the SSRC to its initial value, just as a
            // cancel does.
            _rtpHeaderSsrcId = RtpSsrcInitialValue;
            CallEnded?.Invoke(Id);
        }

        private void OnRegistrationTimeout(object sender, ElapsedEventArgs e)
        {
            // The timer raises this on a thread-pool thread, so subscribers can run at the same
            // time as SIP callbacks.
            RegistrationTimeout?.Invoke(Id);
        }

        public void SetWhatsAppCallId(string whatsAppCallId)
        {
            _whatsAppCallId = whatsAppCallId;
        }

        /// <summary>
        /// The studio is fixed first, then the path header is chosen from _connectionMode, so
        /// SetConnectionMode must run before this method to affect the header. The RTP session is
        /// built before InitiateCallAsync sends the INVITE to the external URI.
        /// </summary>
        public async Task CreateCall(
            string fromName,
            string fromNumber,
            int studio,
            IEnumerable<AudioFormat> audioFormats)
        {
            if (fromName == null)
            {
                throw new ArgumentNullException("FromName cannot be null");
            }

            if (fromNumber == null)
            {
                throw new ArgumentNullException("FromNumber cannot be null");
            }

            CurrentStudio = studio;
            // A zero or negative studio falls back to DefaultStudio, and CurrentStudio keeps the
            // result for the call.
            if (CurrentStudio <= 0)
            {
                CurrentStudio = DefaultStudio;
            }

            var fromUri = SIPURI.ParseSIPURIRelaxed(fromNumber);
            var from = new SIPFromHeader(fromName, fromUri, null).ToString();

            string calloutPath;
            // Both WebRTC modes share one header value; Teams and any other mode get the teams
            // value.
            switch (_connectionMode)
            {
                case PbxConnectionMode.WebRtc:
                case PbxConnectionMode.WebRtcDualChannel:
                    calloutPath = "CallinPath: webrtc";
                    break;
                case PbxConnectionMode.WhatsApp:
                    calloutPath = "CallinPath: whatsapp";
                    break;
                case PbxConnectionMode.Teams:
                default:
                    calloutPath = "CallinPath: teams";
                    break;
            }

            var sipHeaders = new List<string>();
            sipHeaders.Add(calloutPath);

            // The destination is the configured external URI, the only custom header is the path
            // line, and the body type is SDP.
            var callDescriptor = new SIPCallDescriptor(
                null,
                null,
                _externalCallUri.ToString(),
                from,
                null,
                null,
                sipHeaders,
                null,
                SIPCallDirection.Out,
                SDP.SDP_MIME_CONTENTTYPE,
                null,
                null);

            var formats = audioFormats.Select(f => new SDPAudioVideoMediaFormat(f));
            var rtpSession = CreateRtpSession(formats);

            await _userAgent.InitiateCallAsync(callDescriptor, rtpSession);
        }

        public async Task AnswerCall(IEnumerable<AudioFormat> audioFormats)
        {
            // Works only after HandleInviteRequest has accepted an INVITE; the new session carries
            // the current SSRC.
            if (_userAgentServer == null)
            {
                throw new InvalidOperationException("No incoming call available that could be answered.");
            }

            var formats = audioFormats.Select(f => new SDPAudioVideoMediaFormat(f));
            var rtpSession = CreateRtpSession(formats);

            await _userAgent.Answer(_userAgentServer, rtpSession);
        }

        public void RejectCall(int responseCode = (int)SIPResponseStatusCodesEnum.Decline)
        {
            // Rejects only an INVITE that has not been answered yet.
            if (_userAgentServer != null && (_userAgentServer?.IsInvite ?? false) && !(_userAgentServer?.IsUASAnswered ?? false))
            {
                // Codes outside the enum fall back to Decline: 486 is defined and is sent as
                // BusyHere, while 999 becomes Decline.
                var sipResponseStatusCode = Enum.IsDefined(typeof(SIPResponseStatusCodesEnum), responseCode) ? (SIPResponseStatusCodesEnum)responseCode : SIPResponseStatusCodesEnum.Decline;
                _userAgentServer?.Reject(sipResponseStatusCode, null);
            }
        }

        public void CancelCall()
        {
            _userAgent.Cancel();
        }

        public void HangUpCall()
        {
            _userAgent.Hangup();
        }

        /// <summary>
        /// Picks one action by state, checked in this order: hang up a live call, cancel an
        /// outgoing call that is still calling or ringing, or else reject a pending incoming
        /// INVITE.
        /// </summary>
        public void DropCall()
        {
            if (_userAgent.IsCallActive)
            {
                HangUpCall();
            }
            else if (_userAgent.IsCalling || _userAgent.IsRinging)
            {
                CancelCall();
            }
            else if (_userAgentServer != null && _userAgentServer.IsInvite)
            {
                RejectCall();
            }
        }

        /// <summary>
        /// Handles INVITE, CANCEL and BYE; any other method gets no response from this method.
        /// </summary>
        public async Task ProcessIncomingRequest(SIPEndPoint localSIPEndPoint, SIPEndPoint remoteEndPoint, SIPRequest sipRequest)
        {
            if (sipRequest.Method == SIPMethodsEnum.INVITE)
            {
                HandleInviteRequest(remoteEndPoint, sipRequest);
            }
            else if (sipRequest.Method == SIPMethodsEnum.CANCEL)
            {
                await HandleCancelRequest(remoteEndPoint, sipRequest);
            }
            else if (sipRequest.Method == SIPMethodsEnum.BYE)
            {
                await HandleByeRequest(sipRequest);
            }
        }

        private void HandleInviteRequest(SIPEndPoint remoteEndPoint, SIPRequest sipRequest)
        {
            // While any call is busy, the new INVITE is rejected with 486; the call in progress
            // stays as it is.
            if (!IsAvailable)
            {
                _logger.Debug("Reject incoming call from {RemoteEp} because another call is in progress.", remoteEndPoint);

                try
                {
                    // The busy response is sent without awaiting it, so the catch covers only
                    // exceptions thrown before the task is returned.
                    _ = _sipTransport.SendResponseAsync(SIPResponse.GetResponse(sipRequest, SIPResponseStatusCodesEnum.BusyHere, null));
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "Unable to reject incoming call from {RemoteEp}.", remoteEndPoint);
                }

                return;
            }

            // An unrecognised Require extension ends handling before AcceptCall, so no server
            // agent is stored and IncomingCall is not raised.
            if (HasUnknownExtensions(sipRequest))
            {
                _logger.Warning("Reject incoming call from {RemoteEp} due to one or more required exensions not being supported, required extensions: {Extensions}.", remoteEndPoint, sipRequest.Header.Require);
                _userAgent.Hangup();
                return;
            }

            // The stored server agent is what AnswerCall, RejectCall and DropCall use for this
            // call.
            _userAgentServer = _userAgent.AcceptCall(sipRequest);

            var number = sipRequest.Header.To.ToURI.User;
            // Studio and call path come from custom headers when present; without them, the
            // default studio and the Teams path are used.
            var studio = sipRequest.Header.GarvidexStudio?.Studio ?? DefaultStudio;
            var calloutPath = sipRequest.Header.GarvidexCalloutPath?.CalloutPath ?? SIPCallOutPathEnum.Teams;

            // A studio header of zero or less also falls back to the default studio.
            if (studio <= 0)
            {
                studio = DefaultStudio;
            }

            CurrentStudio = studio;
            _logger.Debug("Incoming call to {Number} for studio {Studio} on line {AccountIndex}: callout path {CalloutPath} (header present: {HeaderPresent}).",
                          number, studio, AccountIndex, calloutPath, sipRequest.Header.GarvidexCalloutPath != null);
            // Raised after CurrentStudio is set, so subscribers that answer or reject the call can
            // read the studio.
            IncomingCall?.Invoke(Id, number, studio, calloutPath);
        }

        private async Task HandleCancelRequest(SIPEndPoint remoteEndPoint, SIPRequest sipRequest)
        {
            // Builds a server INVITE transaction from the CANCEL request itself and cancels it.
            var uasTransaction = new UASInviteTransaction(_sipTransport, sipRequest, remoteEndPoint, false);
            if (uasTransaction != null)
            {
                uasTransaction.CancelCall();
            }
            else
            {
                _logger.Warning("No matching CANCEL request for {RemoteEp}.", remoteEndPoint);
                var cancelResponse = SIPResponse.GetResponse(sipRequest, SIPResponseStatusCodesEnum.CallLegTransactionDoesNotExist, null);
                await _sipTransport.SendResponseAsync(cancelResponse);
            }
        }

        private async Task HandleByeRequest(SIPRequest sipRequest)
        {
            // Every BYE is answered 200 OK here, without being matched to a dialogue.
            var byeResponse = SIPResponse.GetResponse(sipRequest, SIPResponseStatusCodesEnum.Ok, null);
            await _sipTransport.SendResponseAsync(byeResponse);
        }

        private bool HasUnknownExtensions(SIPRequest sipRequest)
        {
            // True when the parsed header holds any Require extension that the SIP stack did not
            // recognise.
            return !string.IsNullOrEmpty(sipRequest.Header.UnknownRequireExtension);
        }
    }
}
