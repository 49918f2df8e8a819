/*
 * Connects one WebRTC session with a studio browser to two outgoing PBX calls, one per audio
 * channel. StartPbxCall takes exactly two PBX clients, sorts them by account index into channels 0
 * and 1, subscribes to their events and dials channel 0. Channel 1 is dialled once channel 0's
 * outgoing call is created, and a WebRTC offer is made once both calls are answered. Browser audio
 * goes to the active channel's client while the others get a silent packet, and PBX audio returns
 * to the browser from channel 0. When any PBX call ends, the other calls are dropped, WebRTC is
 * closed and CallEnded is raised once; a timer sends a logo while outgoing video is idle.
 */
using SIPSorcery.Net;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using BravoTo.Module.PelvoNia.Models;
using BravoTo.Module.GarvidexTHPbx.Client;
using BravoTo.Module.Core.Models;
using BravoTo.Module.Core.Ndi;
using BravoTo.Module.Core.Pbx;
using BravoTo.Module.Core.Models.EventArgs;
using SIPSorceryMedia.Abstractions;
using BravoTo.Module.Core.Services.VideoLicense;
using BravoTo.Module.Common.Helpers;
using BravoTo.Module.WebRtc.Models;
using Serilog;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Timers;
using BravoTo.Module.GarvidexTHPbx.Constants;
using WebRtcNativeSharp.Models;
using System.Diagnostics;

namespace BravoTo.Module.Core.CollaborationTools.WebRtc
{
    /// <summary>
    /// Handles the WebRTC connection between the studio's web browser and a via RTP connected remote telephone system when they are extended for multi channel audio.
    /// </summary>
    /// <remarks>
    /// This class is thread safe.
    /// </remarks>
    internal class WebRtcDualChannelCallhandler : WebRtcCallHandlerBase, IDisposable
    {
        /// <summary>
        /// StartPbxCall rejects any other number of clients, and GetChannelLabel only has labels
        /// for indices 0 and 1.
        /// </summary>
        private const int CHANNEL_COUNT = 2;
        private const bool USE_DEFAULT_PBX_CLIENT_FOR_SEND = true;

        /// <summary>
        /// One packet is reused for every browser audio frame, so each frame overwrites the
        /// previous payload. The header payload size is set once in the constructor because the
        /// payload length never changes.
        /// </summary>
        private readonly RTPPacket _audioReceivePacket;
        /// <summary>
        /// This class never writes to this payload after construction, so inactive channels always
        /// receive the packet's initial content.
        /// </summary>
        private readonly RTPPacket _audioReceiveSilentPacket;

        /// <summary>
        /// The active and inactive client sets have separate locks. Each method below takes them
        /// one after the other and never nests them.
        /// </summary>
        private readonly object _inactivePbxClientsLock = new object();
        private readonly object _activePbxClientLock = new object();

        /// <summary>
        /// Holds one assignment per channel, added in channel order by StartPbxCall and emptied by
        /// ClearPbxClients. It is read by the PBX and WebRTC event handlers.
        /// </summary>
        private readonly List<PbxClientAssignment> _clients;

        /// <summary>
        /// Rebuilt by SetActiveChannelIndex to hold every assigned client that is not on the active
        /// channel.
        /// </summary>
        private readonly List<IPbxClient> _inactivePbxClients;
        private IPbxClient _activePbxClient;

        /// <summary>
        /// Checked and set under lock(this) in FireCallEndedEvent and never reset, so CallEnded is
        /// raised at most once per instance.
        /// </summary>
        private bool _callEnded;

        /// <summary>
        /// Ticks every 333 ms. OnSendDontSleepVideo only sends a logo frame when the last outgoing
        /// video is more than 1000 ms old.
        /// </summary>
        private System.Timers.Timer _dontSleepTimer = new System.Timers.Timer(TimeSpan.FromMilliseconds(333).TotalMilliseconds);
        private readonly object _logoYUVBufferLock = new object();
        /// <summary>
        /// Unmanaged image buffer filled by BmpHelper.LoadBitmap and freed in Dispose. IntPtr.Zero
        /// means no logo: the timer is then never started and any tick returns at once.
        /// </summary>
        private IntPtr _logoYUVBuffer = IntPtr.Zero;
        private int _logoYUVBufferLength = 0;
        private int _logoYUVStride = 0;
        private int _logoYUVWidth = 0;
        private int _logoYUVHeigth = 0;
        /// <summary>
        /// Set on each WebRTC connect so that the first logo send afterwards pushes four frames
        /// instead of one.
        /// </summary>
        private bool _firstLogoTxBurst = false;

        /// <summary>
        /// The first assignment in the list. After StartPbxCall this is channel 0, the lowest
        /// account index, because assignments are added in channel order. It is null before a start
        /// and after a clear.
        /// </summary>
        private IPbxClient _defaultPbxClient => _clients.FirstOrDefault()?.PbxClient;

        #region << PUBLIC PROPERTIES >>

        /// <summary>
        /// Account indices in channel order, using 0 for an assignment without a client.
        /// </summary>
        public override int[] ClientAccountIndices => _clients.Select(c => c.PbxClient?.AccountIndex ?? 0).ToArray();

        #endregion

        #region << PUBLIC METHODS >>

        /// <summary>
        /// Raised, when a new outgoing PBX call was established (the call is not answered yet), passing the account index.
        /// </summary>
        public override event Action<string, int> CallAdded;

        /// <summary>
        /// Raised, when the RTP connection ended, passing the call ID.
        /// </summary>
        public override event Action<string> CallEnded;

        /// <summary>
        /// Raised, when the WebRTC connection to the studio's web browser was established, passing the call ID.
        /// </summary>
        public override event Action<string> ConnectionEstablished;

        /// <summary>
        /// Raised, when the outgoing PBX call is targeted busy, passing the call ID and account index.
        /// </summary>
        public override event Action<string, int> PbxCallTargetBusy;

        /// <summary>
        /// Raised when the first video frame was received from the remote party, passing the event parameters.
        /// </summary>
        public override event Action<CollaborationToolVideoReceivedEventArgs> VideoReceived;

        /// <summary>
        /// Raise, when the external connection has a new WebRTC SDP description, passing the call ID and the description.
        /// </summary>
        public override event Action<string, RTCSessionDescriptionInit> WebRtcDescription;

        /// <summary>
        /// Raised, when the external connection has a new WebRTC ICE candidate, passing the call ID and the candidate.
        /// </summary>
        public override event Action<string, RTCIceCandidate> WebRtcIceCandidate;

        /// <summary>
        /// Creates the reusable audio packets, subscribes to NDI and WebRTC client events,
        /// optionally loads the logo image and configures the keep-alive timer without starting it.
        /// </summary>
        public WebRtcDualChannelCallhandler(
            string callId,
            WebRtcSettings settings,
            WebRtcSessionInfo sessionInfo,
            WebRtcClientSettingsInfo clientSettings,
            IVideoLicenseState videoLicenseState,
            INdiStreamingService ndiService,
            ILogger logger)
            : base(callId,
                   settings,
                   sessionInfo,
                   clientSettings,
                   videoLicenseState,
                   ndiService,
                   logger)
        {
            _audioReceivePacket = new CustomRTPPacket(960);
            _audioReceivePacket.Header.PayloadSize = _audioReceivePacket.Payload.Length;

            _audioReceiveSilentPacket = new CustomRTPPacket(960);
            _audioReceiveSilentPacket.Header.PayloadSize = _audioReceiveSilentPacket.Payload.Length;

            _clients = new List<PbxClientAssignment>();

            _inactivePbxClients = new List<IPbxClient>();

            _ndiService.Sender.OnAirStateChanged += OnVideoStreamingOnAirStateChanged;

            _webRtcClient.Description += OnWebRtcDescription;
            _webRtcClient.IceCandidate += OnWebRtcIceCandidate;
            _webRtcClient.Connected += OnWebRtcConnected;
            _webRtcClient.Disconnected += OnWebRtcClosed;
            _webRtcClient.AudioReceived += OnWebRtcAudioReceived;
            _webRtcClient.VideoReceived += OnWebRtcVideoFrameReceived;

            // If loading throws, the exception is swallowed and the handler is still built. With
            // the buffer still at IntPtr.Zero, the logo is never sent.
            if (clientSettings.IsSendLogoOnMissingVideo())
            {
                // Logo send on missing video requested.
                try
                {
                    string logoFileName = clientSettings.GetLogoFileName();
                    if (!string.IsNullOrEmpty(logoFileName))
                    {
                        // The logo file is looked up under a wwwroot folder of the process's
                        // current directory, not of the executable's location.
                        string logoFilePath = Path.Combine(Path.Combine(Environment.CurrentDirectory, "wwwroot"), logoFileName);
                        lock (_logoYUVBufferLock)
                        {
                            BmpHelper.LoadBitmap(logoFilePath, ref _logoYUVBuffer, out _logoYUVBufferLength, out _logoYUVWidth, out _logoYUVHeigth, out _logoYUVStride);
                        }
                    }
                }
                catch (Exception)
                {
                    //Failed to load/convert logo image => disable logo send on missing video
                }
            }

            // AutoReset keeps the timer firing until OnWebRtcClosed, a reconnect or Dispose stops
            // it.
            _dontSleepTimer.AutoReset = true;
            _dontSleepTimer.Elapsed += OnSendDontSleepVideo;
        }

        /// <summary>
        /// Reverses every constructor subscription, drops the PBX calls, disposes the WebRTC
        /// connection and releases the logo buffer. CallEnded is not raised here.
        /// </summary>
        public void Dispose()
        {
            _ndiService.Sender.OnAirStateChanged -= OnVideoStreamingOnAirStateChanged;

            _webRtcClient.Description -= OnWebRtcDescription;
            _webRtcClient.IceCandidate -= OnWebRtcIceCandidate;
            _webRtcClient.Connected -= OnWebRtcConnected;
            _webRtcClient.Disconnected -= OnWebRtcClosed;
            _webRtcClient.AudioReceived -= OnWebRtcAudioReceived;
            _webRtcClient.VideoReceived -= OnWebRtcVideoFrameReceived;

            // ClearPbxClients schedules the drops on the thread pool, so Dispose can return before
            // the PBX calls are actually dropped.
            ClearPbxClients();

            DisposeWebRtcConnection();

            //Terminate logo timer
            _dontSleepTimer.Stop();
            _dontSleepTimer.Elapsed -= OnSendDontSleepVideo;
            // The buffer is freed under the same lock OnSendDontSleepVideo holds while sending. A
            // tick either finishes before the free or finds IntPtr.Zero and returns.
            lock (_logoYUVBufferLock)
            {
                if (_logoYUVBuffer != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(_logoYUVBuffer);
                    _logoYUVBuffer = IntPtr.Zero;
                }
            }
        }

        /// <summary>
        /// Termination is the same as disposal.
        /// </summary>
        public override void Terminate()
        {
            Dispose();
        }

        /// <summary>
        /// Starts the outgoing PBX calls for the WebRTC link.
        /// </summary>
        /// <param name="pbxClients">The PBX clients.</param>
        /// <returns></returns>
        public override async Task StartPbxCall(IEnumerable<IPbxClient> pbxClients)
        {
            // Count() enumerates the sequence; when it is not exactly two, the method logs and
            // returns before touching existing assignments. For example, three clients leave the
            // previous assignments and calls in place.
            if (pbxClients.Count() != CHANNEL_COUNT)
            {
                _logger.Warning("Unable to start PBX calls for WebRTC link with multi channel audio feature. Not enough clients ({ClientCount} of {ChannelCount})!",
                    SessionInfo.Label, pbxClients.Count(), CHANNEL_COUNT);
                return;
            }
            // Clearing first unsubscribes and drops any calls left from an earlier start before
            // the new clients are assigned.
            ClearPbxClients();

            //Order and convert clients
            var orderedPbxClients = pbxClients.OrderBy(c => c.AccountIndex).ToArray();

            //Add devices to logger
            _logger = _logger.ForContext("AccountIndices", string.Join(",", orderedPbxClients.Select(c => c.AccountIndex).ToList()));

            // A channel index is the client's position in ascending account order. For clients
            // with accounts 7 and 3, channel 0 gets account 3 and channel 1 gets account 7.
            for (int channelIndex = 0; channelIndex < CHANNEL_COUNT; channelIndex++)
            {
                _clients.Add(new PbxClientAssignment()
                {
                    ChannelIndex = channelIndex,
                    PbxClient = orderedPbxClients[channelIndex]
                });

                // Each of these subscriptions is removed again in ClearPbxClients.
                orderedPbxClients[channelIndex].OutgoingCallCreated += OnPbxOutgoingCallCreated;
                orderedPbxClients[channelIndex].CallAnsweredByRemote += OnPbxCallAnsweredByRemote;
                orderedPbxClients[channelIndex].CallTargetBusy += OnPbxTargetBusy;
                orderedPbxClients[channelIndex].CallFailed += OnPbxCallFailed;
                orderedPbxClients[channelIndex].CallEnded += OnPbxCallEnded;
                orderedPbxClients[channelIndex].AudioReceived += OnPbxAudioReceived;
                orderedPbxClients[channelIndex].AudioStreamingInfoUpdated += OnPbxAudioStreamingInfoUpdated;
                orderedPbxClients[channelIndex].SetConnectionMode(PbxConnectionMode.StudioEngineer);
            }

            //Set active channel
            SetActiveChannelIndex(0);

            //Set talkback channel
            SetTalkbackChannel(SessionInfo.Talkback?.TalkbackChannel ?? 0);

            //Set talkback inactive
            SetTalkbackActive(0);

            //Create all PBX calls, except last, this will be initialized when PBX call of created one is accepted
            var format = GetPbxAudioFormats();
            // Only channel 0 is dialled here; OnPbxOutgoingCallCreated dials channel 1 after
            // channel 0's call exists.
            var label = GetChannelLabel(0);
            var client = _clients.FirstOrDefault(c => c.ChannelIndex == 0);
            if (client != null)
            {
                // _clients[0] is the same assignment as client because assignments are added in
                // channel order. The started flag is set only after CreateCall returns, and
                // DropPbxCall only drops calls whose flag is set.
                await _clients[0].PbxClient.CreateCall(label, SessionInfo.Id, ClientStudio, format);
                client.PbxConnectionStarted = true;
            }
        }

        /// <summary>
        /// Ends the RTP connection.
        /// </summary>
        public override void EndCall()
        {
            // Closes the browser side and drops each PBX call. CallEnded is not raised here; it
            // comes from OnPbxCallEnded when a PBX client reports the end.
            _logger.Debug("End WebRTC connection of dual channel link.");
            CloseWebRtcConnection();
            foreach (PbxClientAssignment client in _clients)
            {
                // Each drop runs in its own task, so EndCall returns without waiting for the PBX
                // clients.
                Task.Run(() =>
                {
                    DropPbxCall(client);
                });
            }
        }

        /// <summary>
        /// Sets a WebRTC SDP description.
        /// </summary>
        /// <param name="description">The description to set.</param>
        /// <returns></returns>
        public override Task SetWebRtcDescription(RTCSessionDescriptionInit description)
        {
            _logger.ForContext("Description", description.sdp)
                   .Verbose("Set remote WebRTC description of type {Type}.", description.type, SessionInfo.Label);
            try
            {
                // The SDP type enum is passed to the native client as its name. Exceptions are
                // logged, not rethrown, and the returned task is always already completed.
                _webRtcClient.SetDescription(description.type.ToString(), description.sdp);
            }
            catch (Exception ex)
            {
                _logger.Warning("Exception: DualChannel.SetWebRtcDescription(" + description.toJSON() + ") : " + ex.Message);
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// Sets a WebRTC ICE candidate.
        /// </summary>
        /// <param name="candidate">The candidate to set.</param>
        public override void SetWebRtcIceCandidate(RTCIceCandidateInit candidate)
        {
            _logger.Verbose("Set remote WebRTC ICE candidate of link: {Candidate}", SessionInfo.Label, candidate.candidate);

            try
            {
                // As with descriptions, a rejected candidate is only logged and the caller sees no
                // error.
                _webRtcClient.SetIceCandidate(candidate.sdpMid, candidate.sdpMLineIndex, candidate.candidate);
            }
            catch (Exception ex)
            {
                _logger.Warning("Exception: DualChannel.SetWebRtcIceCandidate(" + candidate.toJSON() + ") : " + ex.Message);
            }
        }

        /// <summary>
        /// Sets the video key frame manually, so that the next frame will be a key frame.
        /// </summary>
        public override void RequestVideoKeyFrame()
        {
        }

        /// <summary>
        /// Sets the active channel index.
        /// </summary>
        /// <param name="channelIndex">Index of the channel.</param>
        public void SetActiveChannelIndex(int channelIndex)
        {
            //Set active client
            _logger.Verbose("Set active channel of WebRTC dual channel connection: {ChannelIndex}", channelIndex);
            // An index with no assignment makes the active client null. For example, 5 leaves no
            // active client and puts both clients in the inactive list.
            lock (_activePbxClientLock)
            {
                _activePbxClient = _clients.Where(c => c.ChannelIndex == channelIndex).Select(c => c.PbxClient).FirstOrDefault();
                // Only the active client gets the dual-channel flag set to true; each inactive
                // client gets false below.
                _activePbxClient?.SetWebRtcDualChannelFlag(true);
            }
            lock (_inactivePbxClientsLock)
            {
                _inactivePbxClients.Clear();
                // For channelIndex 1, the inactive list becomes just the channel 0 client.
                _inactivePbxClients.AddRange(_clients.Where(c => c.ChannelIndex != channelIndex).Select(c => c.PbxClient).ToList());

                foreach (var client in _inactivePbxClients)
                {
                    client.SetWebRtcDualChannelFlag(false);
                }
            }
            // Refreshes the on-air state from the newly active client, since
            // OnPbxAudioStreamingInfoUpdated ignores every other client.
            if (_activePbxClient != null)
            {
                OnPbxAudioStreamingInfoUpdated(_activePbxClient.Id);
            }
        }

        #endregion

        #region << PRIVATE METHODS >>

        /// <summary>
        /// Handlers are removed before each drop is scheduled, so events caused by the drop no
        /// longer reach this instance.
        /// </summary>
        private void ClearPbxClients()
        {
            foreach (PbxClientAssignment client in _clients)
            {
                if (client.PbxClient != null)
                {
                    client.PbxClient.OutgoingCallCreated -= OnPbxOutgoingCallCreated;
                    client.PbxClient.CallAnsweredByRemote -= OnPbxCallAnsweredByRemote;
                    client.PbxClient.CallTargetBusy -= OnPbxTargetBusy;
                    client.PbxClient.CallFailed -= OnPbxCallFailed;
                    client.PbxClient.CallEnded -= OnPbxCallEnded;
                    client.PbxClient.AudioReceived -= OnPbxAudioReceived;
                    client.PbxClient.AudioStreamingInfoUpdated -= OnPbxAudioStreamingInfoUpdated;
                    // The task captures the assignment itself, so the drop still works after
                    // _clients.Clear() below has emptied the list.
                    Task.Run(() =>
                    {
                        DropPbxCall(client);
                    });
                }
            }
            _clients.Clear();
        }

        /// <summary>
        /// Builds "&lt;from name&gt; &lt;channel label&gt;". Indices other than 0 and 1 keep the
        /// empty label, giving the from name followed by a space.
        /// </summary>
        private string GetChannelLabel(int channelIndex)
        {
            string label = "";
            if (channelIndex == 0)
            {
                label = SessionInfo.DualChannelAudio.Channel1Label;
            }
            else if (channelIndex == 1)
            {
                label = SessionInfo.DualChannelAudio.Channel2Label;
            }
            return GetFromName() + " " + label;
        }

        /// <summary>
        /// Matches on the client Id; an assignment without a client compares as Guid.Empty.
        /// </summary>
        private bool TryGetPbxClientAssignment(Guid pbxClientId, out PbxClientAssignment client)
        {
            client = _clients.FirstOrDefault(c => (c.PbxClient?.Id ?? Guid.Empty) == pbxClientId);
            return (client != null);
        }

        /// <summary>
        /// Any non-zero index means talkback on and 0 means off. The flag goes to the active and
        /// inactive clients, the on-air state is refreshed, and then the base class handles the
        /// index.
        /// </summary>
        public override void SetTalkbackActive(int talkbackIndex)
        {
            // Without talkback settings, only a request to switch talkback off is applied; any
            // non-zero index is ignored.
            if (SessionInfo.Talkback == null && talkbackIndex != 0)
            {
                return;
            }
            // The configured channel is used here only for the log output.
            int talkbackChannel = SessionInfo.Talkback?.TalkbackChannel ?? 0;
            bool isTalkback = (talkbackIndex != 0);
            _logger.Verbose("Set talkback index of WebRTC dual channel connection: {TalkbackIndex}", isTalkback ? talkbackChannel : 0);
            lock (_activePbxClientLock)
            {
                _activePbxClient?.SetTalkbackActive(isTalkback);
            }
            lock (_inactivePbxClientsLock)
            {
                foreach (var client in _inactivePbxClients)
                {
                    client.SetTalkbackActive(isTalkback);
                }
            }
            if (_activePbxClient != null)
            {
                OnPbxAudioStreamingInfoUpdated(_activePbxClient.Id);
            }

            base.SetTalkbackActive(talkbackIndex);
        }

        /// <summary>
        /// The same quality bits are forwarded unchanged to every assigned client, active or not.
        /// </summary>
        public override void SetRemoteQuality(byte remoteQualityBits)
        {
            lock (_activePbxClientLock)
            {
                _activePbxClient?.SetRemoteQuality(remoteQualityBits);
            }
            lock (_inactivePbxClientsLock)
            {
                foreach (var client in _inactivePbxClients)
                {
                    client.SetRemoteQuality(remoteQualityBits);
                }
            }
        }

        /// <summary>
        /// Every channel gets the same talkback channel, so switching the active channel keeps the
        /// setting.
        /// </summary>
        public void SetTalkbackChannel(int talkbackChannel)
        {
            _logger.Verbose("Set talkback channel of WebRTC dual channel connection: {TalkbackChannel}", talkbackChannel);
            lock (_activePbxClientLock)
            {
                _activePbxClient?.SetTalkbackChannel(talkbackChannel);
            }
            lock (_inactivePbxClientsLock)
            {
                foreach (var client in _inactivePbxClients)
                {
                    client.SetTalkbackChannel(talkbackChannel);
                }
            }
            if (_activePbxClient != null)
            {
                OnPbxAudioStreamingInfoUpdated(_activePbxClient.Id);
            }
        }

        /// <summary>
        /// The slider value is forwarded to every client, and the on-air state is then refreshed
        /// from the active one.
        /// </summary>
        public override void SetTalkbackSlider(int talkbackSlider)
        {
            _logger.Verbose("Set talkback slider of WebRTC dual channel connection: {TalkbackSlider}", talkbackSlider);
            lock (_activePbxClientLock)
            {
                _activePbxClient?.SetTalkbackSlider(talkbackSlider);
            }
            lock (_inactivePbxClientsLock)
            {
                foreach (var client in _inactivePbxClients)
                {
                    client.SetTalkbackSlider(talkbackSlider);
                }
            }
            if (_activePbxClient != null)
            {
                OnPbxAudioStreamingInfoUpdated(_activePbxClient.Id);
            }
        }

        /// <summary>
        /// The started flag is cleared before dropping. Repeated requests from EndCall,
        /// OnWebRtcClosed, ClearPbxClients or OnPbxCallEnded therefore drop a client only once
        /// until it is dialled again.
        /// </summary>
        private void DropPbxCall(PbxClientAssignment client)
        {
            if (client.PbxConnectionStarted)
            {
                client.PbxConnectionStarted = false;
                _logger.ForContext("PbxClientId", client.PbxClient.Id)
                    .ForContext("AccountIndex", client.PbxClient.AccountIndex)
                    .Debug($"Drop Pbx call of multi channel WebRTC call.");
                client.PbxClient?.DropCall();
            }
        }

        /// <summary>
        /// The check-and-set runs under the lock, but the event is raised on the thread pool, so
        /// subscribers never run while the lock is held.
        /// </summary>
        private void FireCallEndedEvent()
        {
            bool fireEvent = false;
            lock (this)
            {
                if (!_callEnded)
                {
                    _callEnded = true;
                    fireEvent = true;
                }
            }
            if (fireEvent)
            {
                Task.Run(() =>
                {
                    CallEnded?.Invoke(CallId);
                });
            }
        }

        private void OnVideoStreamingOnAirStateChanged(bool set, int accountIndex, int studio, string deviceName)
        {
        }

        /// <summary>
        /// Wraps the native client's local description, turning its type string into an SDP type
        /// with GetSdpType, and forwards it with this call's ID for signalling to the browser.
        /// </summary>
        private void OnWebRtcDescription(string type, string sdp)
        {
            _logger.ForContext("Description", sdp)
                .Verbose("Send local WebRTC description of type {Type} to remote.", type);
            var localDescription = new RTCSessionDescriptionInit()
            {
                type = GetSdpType(type),
                sdp = sdp
            };
            WebRtcDescription?.Invoke(CallId, localDescription);
        }

        private void OnWebRtcIceCandidate(string sdpMid, int sdpMLineIndex, string sdp)
        {
            _logger.Verbose("Send local WebRTC ICE candidate to remote: {Candidate}", sdp);
            // The native line index is an int and is narrowed to ushort for the SIPSorcery
            // candidate type.
            var candidate = new RTCIceCandidate(new RTCIceCandidateInit()
            {
                sdpMid = sdpMid,
                sdpMLineIndex = (ushort)sdpMLineIndex,
                candidate = sdp
            });
            WebRtcIceCandidate?.Invoke(CallId, candidate);
        }

        /// <summary>
        /// Restarts the logo timer: a running timer is stopped first, and it is started again only
        /// when a logo buffer was loaded.
        /// </summary>
        private void OnWebRtcConnected()
        {
            _logger.Debug("WebRtc connection of link established.");
            ConnectionEstablished?.Invoke(CallId);

            //Try logo
            if (_dontSleepTimer.Enabled)
            {
                _dontSleepTimer.Stop();
            }
            if (_logoYUVBuffer != IntPtr.Zero)
            {
                _firstLogoTxBurst = true;
                _dontSleepTimer.Start();
            }
        }

        /// <summary>
        /// Drops every PBX call and sets the on-air state to Idle. CallEnded is not raised here; it
        /// follows from the PBX clients' own end events.
        /// </summary>
        private void OnWebRtcClosed()
        {
            _logger.Debug("WebRtc connection of link closed.");
            foreach (var client in _clients)
            {
                Task.Run(() =>
                {
                    DropPbxCall(client);
                });
            }

            //Try logo
            if (_dontSleepTimer.Enabled)
            {
                _dontSleepTimer.Stop();
            }
            UpdateOnAirState(new AudioStreamingInfo() { AudioStatus = LineAudioStatus.Idle });
        }

        /// <summary>
        /// Example: on a tick, the last outgoing video is 1200 ms old, so one logo frame is sent,
        /// or four on the first tick after connecting. Once real video has gone out within the last
        /// 1000 ms, ticks send nothing.
        /// </summary>
        private void OnSendDontSleepVideo(object sender, ElapsedEventArgs e)
        {
            var lastTxTimestamp = (DateTime.Now - _webRtcClient.LastVideoTx).TotalMilliseconds;
            if (lastTxTimestamp > 1000)
            {
                lock (_logoYUVBufferLock)
                {
                    // After Dispose has freed the buffer, a late tick returns here without sending
                    // and leaves the burst flag as it is.
                    if (_logoYUVBuffer == IntPtr.Zero) return;
                #region VideoTxTimestamp_not_in_native_layer
                    _webRtcClient.SendI420Video(_logoYUVBuffer, _logoYUVBufferLength, _logoYUVWidth, _logoYUVHeigth, _logoYUVStride);
                    if (_firstLogoTxBurst)
                    {
                        _webRtcClient.SendI420Video(_logoYUVBuffer, _logoYUVBufferLength, _logoYUVWidth, _logoYUVHeigth, _logoYUVStride);
                        _webRtcClient.SendI420Video(_logoYUVBuffer, _logoYUVBufferLength, _logoYUVWidth, _logoYUVHeigth, _logoYUVStride);
                        _webRtcClient.SendI420Video(_logoYUVBuffer, _logoYUVBufferLength, _logoYUVWidth, _logoYUVHeigth, _logoYUVStride);
                    }
                #endregion
                }
                // The burst flag is cleared only after a send, so the four-frame burst happens
                // once per connection.
                _firstLogoTxBurst = false;
            }
        }

        /// <summary>
        /// Under the lock, takes a snapshot of the active client's account and fetches the PBX
        /// format lazily. Outside the lock, browser audio goes to NDI and, for 48 kHz PCM, to the
        /// active client. Each inactive client then gets the silent packet.
        /// </summary>
        private void OnWebRtcAudioReceived(short[] data)
        {
            bool isConnected = false;
            int accountIndex = 0;
            lock (_activePbxClientLock)
            {
                if (_activePbxClient != null)
                {
                    isConnected = true;
                    accountIndex = _activePbxClient.AccountIndex;
                    // The format is fetched from the active client until it has a positive format
                    // ID, after which the stored value is reused.
                    if (_pbxFormat.FormatID <= 0)
                    {
                        _pbxFormat = GetPbxFormat(_activePbxClient);
                    }
                }
            }
            if (isConnected)
            {
                // NDI gets the browser audio as 48000 Hz, one channel, whenever an output for this
                // account, studio and device is active, regardless of the PBX format.
                if (_ndiService.Sender.IsOutputActive(accountIndex, ClientStudio, ClientDeviceName))
                {
                    _ndiService.Sender.SendAudio(accountIndex, ClientStudio, ClientDeviceName, data, 48000, 1, 0);
                }
                // With any other PBX format, browser audio is not sent to the active client at
                // all.
                if (_pbxFormat.FormatID == PelvoNiaConstants.Pcm48kHzFormat.FormatID)
                {
                    // The samples are written little-endian into the shared packet's payload,
                    // replacing the previous frame.
                    EndianConverter.ShortToByteLittleEndian(data, _audioReceivePacket.Payload);
                    _activePbxClient?.SendAudio(_audioReceivePacket, (uint)_audioReceivePacket.Payload.Length, _pbxFormat.FormatID);
                }
            }

            lock (_inactivePbxClientsLock)
            {
                foreach (var client in _inactivePbxClients)
                {
                    // Inactive channels are sent the silent packet with the current format ID for
                    // every browser frame.
                    client.SendAudio(_audioReceiveSilentPacket, (uint)_audioReceiveSilentPacket.Payload.Length, _pbxFormat.FormatID);
                }
            }
        }

        /// <summary>
        /// Frames are dropped until a default client exists. Video is always attributed to channel
        /// 0's account, whatever channel is active.
        /// </summary>
        private void OnWebRtcVideoFrameReceived(VideoFrameBuffer frame)
        {
            if (_defaultPbxClient == null)
            {
                return;
            }
            UpdateVideoReceiveBuffer(frame);

            //Send video to NDI
            int accountIndex = _defaultPbxClient.AccountIndex;
            // NDI output needs a video licence for this device and account, but VideoReceived
            // below is raised for every frame either way.
            bool hasLicense = _videoLicenseState.HasLicense(ClientDeviceName, accountIndex);
            if (hasLicense)
            {
                _ndiService.Sender.SendVideo(accountIndex, ClientStudio, ClientDeviceName, _videoReceiveBuffer);
            }

            // Stride is set to the frame width. NV12 frames are reported as NV12 and every other
            // format as I420.
            var videoArgs = new CollaborationToolVideoReceivedEventArgs
            {
                PbxAccountIndex = accountIndex,
                HybridDeviceName = ClientDeviceName,
                Width = frame.Width,
                Height = frame.Height,
                Stride = frame.Width,
                Data = frame.DataPtr,
                DataLength = frame.DataSize,
                Timestamp = frame.TimeStamp,
                Format = frame.Format == VideoFormatType.I420 ? VideoFormat.I420 :
                          frame.Format == VideoFormatType.NV12 ? VideoFormat.NV12 : VideoFormat.I420
            };
            VideoReceived?.Invoke(videoArgs);
        }

        /// <summary>
        /// Raises CallAdded for either channel. Only channel 0 being created triggers dialling
        /// channel 1 and an on-air update from channel 0.
        /// </summary>
        private void OnPbxOutgoingCallCreated(Guid pbxClientId)
        {
            if (TryGetPbxClientAssignment(pbxClientId, out PbxClientAssignment pbxClient))
            {
                _logger.Debug("Outgoing PBX call of WebRtc dual channel link to account {AccountIndex} created (channelindex: {ChannelIndex}).", pbxClient.PbxClient?.AccountIndex, pbxClient.PbxClient?.DeviceName, pbxClient.ChannelIndex);
                CallAdded?.Invoke(CallId, pbxClient.PbxClient?.AccountIndex ?? 0);

                //Pbx call for this channel was now created, start call for next one
                if (pbxClient.ChannelIndex == 0)
                {
                    var nextPbxClient = _clients.FirstOrDefault(c => c.ChannelIndex == 1);
                    if (nextPbxClient != null)
                    {

                        var label = GetChannelLabel(1);
                        // CreateCall is not awaited here, so the started flag is set as soon as
                        // the call is issued.
                        nextPbxClient.PbxClient.CreateCall(label, SessionInfo.Id, ClientStudio, GetPbxAudioFormats());
                        nextPbxClient.PbxConnectionStarted = true;
                    }
                    if (pbxClient.PbxClient != null)
                    {
                        UpdateOnAirState(pbxClient.PbxClient.AudioStreamingInfo);
                    }
                }
            }
        }

        /// <summary>
        /// Sets the answering channel's established flag. Once every assignment has it, the WebRTC
        /// offer to the browser is created.
        /// </summary>
        private void OnPbxCallAnsweredByRemote(Guid pbxClientId)
        {
            if (TryGetPbxClientAssignment(pbxClientId, out PbxClientAssignment pbxClient))
            {
                _logger.Debug("Outgoing PBX call of WebRtc link answered by account {AccountIndex} (channelindex: {ChannelIndex}).", pbxClient.PbxClient?.AccountIndex, pbxClient.ChannelIndex);

                pbxClient.PbxConnectionEstablished = true;

                //Check if all pbx calls for this link were established
                bool pbxConnected = !_clients.Any(c => !c.PbxConnectionEstablished);
                if (pbxConnected)
                {
                    //All Pbx connections established, create WebRTC offer for client (browser/MediaPlayer app)
                    try
                    {
                        _webRtcClient.CreateOffer(true, true);
                    }
                    catch (Exception ex)
                    {
                        _logger.Warning(
                            $"Exception: DualChannel.OnPbxCallAnsweredByRemote({pbxClientId}) : {ex.Message}");
                    }
                }
            }
            else
            {
                _logger.Warning($"PbxClient not found: DualChannel.OnPbxCallAnsweredByRemote({pbxClientId})");
            }
        }

        /// <summary>
        /// Clears every established flag, even for an unknown client id. For a known client, it
        /// drops the other calls, closes WebRTC and raises CallEnded.
        /// </summary>
        private void OnPbxCallEnded(Guid pbxClientId)
        {
            foreach (var channelClient in _clients)
            {
                channelClient.PbxConnectionEstablished = false;
            }

            if (TryGetPbxClientAssignment(pbxClientId, out PbxClientAssignment pbxClient))
            {
                _logger.ForContext("PbxClientId", pbxClientId)
                    .Debug("Pbx call to account {AccountIndex} of WebRtc dual channel link ended (channelindex: {ChannelIndex}).", pbxClient.PbxClient?.AccountIndex, pbxClient.ChannelIndex);

                //Close other calls
                foreach (var channelClient in _clients.Where(c => c.PbxClient != null && c.PbxClient.AccountIndex != pbxClient.PbxClient.AccountIndex).ToList())
                {
                    // The dropped calls may report their own end and re-enter this handler, but
                    // FireCallEndedEvent raises CallEnded only once.
                    Task.Run(() =>
                    {
                        DropPbxCall(channelClient);
                    });
                }

                //Close WebRTC connection
                CloseWebRtcConnection();

                //Notify CTService
                FireCallEndedEvent();
            }
        }

        /// <summary>
        /// A busy target and a failed call are both reported through PbxCallTargetBusy.
        /// </summary>
        private void OnPbxTargetBusy(Guid pbxClientId)
        {
            _logger.ForContext("PbxClientId", pbxClientId).Debug("Pbx target of WebRtc dual channel link is busy.");
            RaisePbxCallNotEstablished(pbxClientId);
        }

        private void OnPbxCallFailed(Guid pbxClientId)
        {
            _logger.ForContext("PbxClientId", pbxClientId).Debug("Pbx call of WebRtc dual channel link failed.");
            RaisePbxCallNotEstablished(pbxClientId);
        }

        /// <summary>
        /// Unknown ids and assignments without a client are ignored. The event is raised on the
        /// thread pool.
        /// </summary>
        private void RaisePbxCallNotEstablished(Guid pbxClientId)
        {
            if (TryGetPbxClientAssignment(pbxClientId, out PbxClientAssignment client) && (client.PbxClient != null))
            {
                Task.Run(() => { PbxCallTargetBusy?.Invoke(CallId, client.PbxClient.AccountIndex); });
            }
        }

        /// <summary>
        /// While a default client exists, only its 48 kHz PCM payloads reach the browser, even when
        /// channel 1 is active. The active client is used only when there is no default.
        /// </summary>
        private void OnPbxAudioReceived(Guid pbxClientId, RTPPacket rtpPacket)
        {
            if (_defaultPbxClient != null)
            {
                if (pbxClientId == _defaultPbxClient.Id && rtpPacket.Header.PayloadType == PelvoNiaConstants.Pcm48kHzFormat.FormatID)
                {
                    _webRtcClient.SendAudio(rtpPacket.Payload);
                }
            }
            else if (_activePbxClient != null && _activePbxClient.Id == pbxClientId && rtpPacket.Header.PayloadType == PelvoNiaConstants.Pcm48kHzFormat.FormatID)
            {
                _webRtcClient.SendAudio(rtpPacket.Payload);
            }
        }

        /// <summary>
        /// Updates from inactive clients are ignored, so the on-air state follows only the active
        /// channel.
        /// </summary>
        private void OnPbxAudioStreamingInfoUpdated(Guid pbxClientId)
        {
            if (_activePbxClient == null) return;

            if (pbxClientId == _activePbxClient.Id)
            {
                UpdateOnAirState(_activePbxClient.AudioStreamingInfo);
            }
        }

        #endregion

        /// <summary>
        /// Links a PBX client to its channel and tracks the call's progress for that channel.
        /// </summary>
        private class PbxClientAssignment
        {
            public int ChannelIndex { get; set; }

            public IPbxClient PbxClient { get; set; }
                       
            /// <summary>
            /// Set when the channel's call is dialled and cleared by DropPbxCall, so a call is only
            /// dropped while this is true.
            /// </summary>
            public bool PbxConnectionStarted { get; set; }

            /// <summary>
            /// Set when the remote answers and cleared for every channel when any channel's call
            /// ends. The WebRTC offer needs it on all channels.
            /// </summary>
            public bool PbxConnectionEstablished { get; set; }
        }
    }
}
