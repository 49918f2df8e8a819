/*
 * Bridges one browser WebRTC connection to one PBX line of a hybrid device. The constructor wires
 * the WebRTC client's events and, when asked, loads a logo into an unmanaged YUV buffer.
 * StartPbxCall binds a line, subscribes to it, sets WebRTC mode and talkback, and creates the PBX
 * call. Once the line answers, the handler creates the WebRTC offer. From then on, Pcm48kHzFormat
 * audio flows both ways, and browser video goes to NDI and to VideoReceived. A busy or failed line
 * raises PbxCallTargetBusy so the engine can retry, and an ended PBX call closes WebRTC and raises
 * CallEnded once. _pbxClientLock guards the line and the started and ended flags, so repeated end
 * paths drop the PBX call only once.
 */
using BravoTo.Module.Common.Helpers;
using BravoTo.Module.Core.Models;
using BravoTo.Module.Core.Models.EventArgs;
using BravoTo.Module.Core.Ndi;
using BravoTo.Module.Core.Pbx;
using BravoTo.Module.Core.Services.VideoLicense;
using BravoTo.Module.GarvidexTHPbx.Client;
using BravoTo.Module.GarvidexTHPbx.Constants;
using BravoTo.Module.PelvoNia.Models;
using BravoTo.Module.WebRtc.Models;
using Serilog;
using SIPSorcery.Net;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Timers;
using WebRtcNativeSharp.Models;

namespace BravoTo.Module.Core.CollaborationTools.WebRtc
{
    /// <summary>
    /// Handles the WebRTC connection between a web browser and one line of a hybrid device, which
    /// is reached through a PBX call.
    /// </summary>
    internal class WebRtcCallHandler : WebRtcCallHandlerBase, IDisposable
    {
        /// <summary>
        /// A single packet reused for every audio frame the browser sends to the PBX; each frame
        /// overwrites its payload.
        /// </summary>
        private readonly RTPPacket _audioReceivePacket;
        /// <summary>
        /// Guards _pbxClient, _pbxConnectionStarted, _callEnded and the lazy _pbxFormat lookup.
        /// </summary>
        private readonly object _pbxClientLock = new object();
        private IPbxClient _pbxClient;
        /// <summary>
        /// True from just before CreateCall until the call is dropped, ends or fails. DropPbxCall
        /// tests and clears it, so DropCall runs at most once per start.
        /// </summary>
        private bool _pbxConnectionStarted;
        /// <summary>
        /// Set once by FireCallEndedEvent, so CallEnded is raised at most once.
        /// </summary>
        private bool _callEnded;

        /// <summary>
        /// While started, ticks every 333 ms; each tick checks whether the logo must stand in for
        /// missing video.
        /// </summary>
        private readonly System.Timers.Timer _dontSleepTimer = new System.Timers.Timer(TimeSpan.FromMilliseconds(333).TotalMilliseconds);
        private readonly object _logoYUVBufferLock = new object();
        /// <summary>
        /// Unmanaged memory filled by LoadBitmap and freed in Dispose; IntPtr.Zero means no logo is
        /// sent.
        /// </summary>
        private IntPtr _logoYUVBuffer = IntPtr.Zero;
        private int _logoYUVBufferLength = 0;
        private int _logoYUVStride = 0;
        private int _logoYUVWidth = 0;
        private int _logoYUVHeigth = 0;
        /// <summary>
        /// Set on each WebRTC connect, so the first tick after a connect sends 4 logo frames
        /// instead of 1.
        /// </summary>
        private bool _firstLogoTxBurst = false;

        /// <summary>
        /// Builds a new array on each read. It is empty until StartPbxCall binds a line, and the
        /// engine reads it for line use and for event account indices.
        /// </summary>
        public override int[] ClientAccountIndices => _pbxClient != null ? new[] { _pbxClient.AccountIndex } : new int[0];

        public override event Action<string, int> CallAdded;
        public override event Action<string> CallEnded;
        public override event Action<string> ConnectionEstablished;
        public override event Action<string, int> PbxCallTargetBusy;
        public override event Action<CollaborationToolVideoReceivedEventArgs> VideoReceived;
        public override event Action<string, RTCSessionDescriptionInit> WebRtcDescription;
        public override event Action<string, RTCIceCandidate> WebRtcIceCandidate;

        public WebRtcCallHandler(
            string callId,
            WebRtcSettings settings,
            WebRtcSessionInfo sessionInfo,
            WebRtcClientSettingsInfo clientSettings,
            IVideoLicenseState videoLicenseState,
            INdiStreamingService ndiService,
            ILogger logger)
            : base(callId, settings, sessionInfo, clientSettings, videoLicenseState, ndiService, logger)
        {
            _audioReceivePacket = new CustomRTPPacket(960);
            // PayloadSize covers the whole payload, so every send passes the full buffer.
            _audioReceivePacket.Header.PayloadSize = _audioReceivePacket.Payload.Length;

            _webRtcClient.Description += OnWebRtcDescription;
            _webRtcClient.IceCandidate += OnWebRtcIceCandidate;
            _webRtcClient.Connected += OnWebRtcConnected;
            _webRtcClient.Disconnected += OnWebRtcClosed;
            _webRtcClient.AudioReceived += OnWebRtcAudioReceived;
            _webRtcClient.VideoReceived += OnWebRtcVideoFrameReceived;

            // Resolved under wwwroot of the current directory. An empty file name leaves the
            // buffer at IntPtr.Zero, like a failed load.
            if (clientSettings.IsSendLogoOnMissingVideo())
            {
                try
                {
                    string logoFileName = clientSettings.GetLogoFileName();
                    if (!string.IsNullOrEmpty(logoFileName))
                    {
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

            // The timer is only configured here; OnWebRtcConnected starts it when a logo was
            // loaded.
            _dontSleepTimer.AutoReset = true;
            _dontSleepTimer.Elapsed += OnSendDontSleepVideo;
        }

        public void Dispose()
        {
            _webRtcClient.Description -= OnWebRtcDescription;
            _webRtcClient.IceCandidate -= OnWebRtcIceCandidate;
            _webRtcClient.Connected -= OnWebRtcConnected;
            _webRtcClient.Disconnected -= OnWebRtcClosed;
            _webRtcClient.AudioReceived -= OnWebRtcAudioReceived;
            _webRtcClient.VideoReceived -= OnWebRtcVideoFrameReceived;

            // Detaches the line's events and drops a started PBX call before the WebRTC connection
            // is disposed.
            ClearPbxClient();

            DisposeWebRtcConnection();

            _dontSleepTimer.Stop();
            _dontSleepTimer.Elapsed -= OnSendDontSleepVideo;
            // Freed under the same lock as OnSendDontSleepVideo, so a concurrent tick either
            // finishes sending first or sees IntPtr.Zero.
            lock (_logoYUVBufferLock)
            {
                if (_logoYUVBuffer != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(_logoYUVBuffer);
                    _logoYUVBuffer = IntPtr.Zero;
                }
            }
        }

        public override void Terminate()
        {
            Dispose();
        }

        /// <summary>
        /// Places the PBX call on the first of the given lines. A previous line (for example one
        /// that was busy) is released first.
        /// </summary>
        public override async Task StartPbxCall(IEnumerable<IPbxClient> pbxClients)
        {
            // Only the first line is used; any further lines in the list are ignored here.
            var pbxClient = pbxClients.FirstOrDefault();
            if (pbxClient == null)
            {
                _logger.Warning("Unable to start PBX call for WebRTC link {Label}. No client available!", SessionInfo.Label);
                return;
            }
            // Detaching the earlier line means its late events no longer reach this handler.
            ClearPbxClient();

            // Later log entries of this call carry the account index of the line now in use.
            _logger = _logger.ForContext("AccountIndices", pbxClient.AccountIndex.ToString());

            lock (_pbxClientLock)
            {
                _pbxClient = pbxClient;
            }
            pbxClient.OutgoingCallCreated += OnPbxOutgoingCallCreated;
            pbxClient.CallAnsweredByRemote += OnPbxCallAnsweredByRemote;
            pbxClient.CallTargetBusy += OnPbxTargetBusy;
            pbxClient.CallFailed += OnPbxCallFailed;
            pbxClient.CallEnded += OnPbxCallEnded;
            pbxClient.AudioReceived += OnPbxAudioReceived;
            pbxClient.AudioStreamingInfoUpdated += OnPbxAudioStreamingInfoUpdated;
            // The line is put into WebRTC mode. Its talkback channel is 0 when the link has no
            // talkback settings, and talkback starts inactive.
            pbxClient.SetConnectionMode(PbxConnectionMode.WebRtc);
            pbxClient.SetTalkbackChannel(SessionInfo.Talkback?.TalkbackChannel ?? 0);
            pbxClient.SetTalkbackActive(false);

            // Set before CreateCall is awaited, so an EndCall while dialling still drops the call.
            _pbxConnectionStarted = true;
            await pbxClient.CreateCall(GetFromName(), SessionInfo.Id, ClientStudio, GetPbxAudioFormats());
        }

        public override void EndCall()
        {
            _logger.Debug("End WebRTC connection of link.");
            // The WebRTC side closes at once, while the PBX drop runs on the thread pool so the
            // caller does not wait for DropCall.
            CloseWebRtcConnection();
            Task.Run(() =>
            {
                DropPbxCall();
            });
        }

        public override Task SetWebRtcDescription(RTCSessionDescriptionInit description)
        {
            _logger.ForContext("Description", description.sdp)
                   .Verbose("Set remote WebRTC description of type {Type}.", description.type);
            try
            {
                // Errors are logged and not thrown, so a bad description from the browser does not
                // end the call.
                _webRtcClient.SetDescription(description.type.ToString(), description.sdp);
            }
            catch (Exception ex)
            {
                _logger.Warning("Exception: SetWebRtcDescription(" + description.toJSON() + ") : " + ex.Message);
            }
            return Task.CompletedTask;
        }

        public override void SetWebRtcIceCandidate(RTCIceCandidateInit candidate)
        {
            _logger.Verbose("Set remote WebRTC ICE candidate of link: {Candidate}", candidate.candidate);
            try
            {
                _webRtcClient.SetIceCandidate(candidate.sdpMid, candidate.sdpMLineIndex, candidate.candidate);
            }
            catch (Exception ex)
            {
                _logger.Warning("Exception: SetWebRtcIceCandidate(" + candidate.toJSON() + ") : " + ex.Message);
            }
        }

        public override void RequestVideoKeyFrame()
        {
            _webRtcClient.RequestVideoKeyFrame();
        }

        public override void SetRemoteQuality(byte remoteQualityBits)
        {
            lock (_pbxClientLock)
            {
                _pbxClient?.SetRemoteQuality(remoteQualityBits);
            }
        }

        public override void SetTalkbackActive(int talkbackIndex)
        {
            // As for dual channel links: without talkback settings only deactivation is accepted.
            if (SessionInfo.Talkback == null && talkbackIndex != 0)
            {
                return;
            }
            lock (_pbxClientLock)
            {
                // Any non-zero index turns talkback on at the line; 0 turns it off.
                _pbxClient?.SetTalkbackActive(talkbackIndex != 0);
            }
            base.SetTalkbackActive(talkbackIndex);
        }

        public override void SetTalkbackSlider(int talkbackSlider)
        {
            lock (_pbxClientLock)
            {
                _pbxClient?.SetTalkbackSlider(talkbackSlider);
            }
            base.SetTalkbackSlider(talkbackSlider);
        }

        private void ClearPbxClient()
        {
            IPbxClient pbxClient;
            lock (_pbxClientLock)
            {
                // Only the reference is read under the lock. _pbxClient itself stays set until
                // StartPbxCall replaces it.
                pbxClient = _pbxClient;
            }
            if (pbxClient != null)
            {
                pbxClient.OutgoingCallCreated -= OnPbxOutgoingCallCreated;
                pbxClient.CallAnsweredByRemote -= OnPbxCallAnsweredByRemote;
                pbxClient.CallTargetBusy -= OnPbxTargetBusy;
                pbxClient.CallFailed -= OnPbxCallFailed;
                pbxClient.CallEnded -= OnPbxCallEnded;
                pbxClient.AudioReceived -= OnPbxAudioReceived;
                pbxClient.AudioStreamingInfoUpdated -= OnPbxAudioStreamingInfoUpdated;
                // Drops only when a PBX call was started and not yet dropped or ended.
                DropPbxCall();
            }
        }

        private void DropPbxCall()
        {
            IPbxClient pbxClient = null;
            lock (_pbxClientLock)
            {
                // Test and clear in one locked step: whichever of EndCall, OnWebRtcClosed or
                // ClearPbxClient comes first drops the call, and the others find the flag cleared.
                if (_pbxConnectionStarted)
                {
                    _pbxConnectionStarted = false;
                    pbxClient = _pbxClient;
                }
            }
            if (pbxClient != null)
            {
                _logger.Debug("Drop Pbx call of WebRTC call.");
                pbxClient.DropCall();
            }
        }

        private void FireCallEndedEvent()
        {
            lock (_pbxClientLock)
            {
                // A second end report returns here without raising CallEnded again.
                if (_callEnded)
                {
                    return;
                }
                _callEnded = true;
            }
            // Raised on the thread pool. The engine's RemoveCall then terminates this handler, and
            // that runs outside the PBX event callback.
            Task.Run(() =>
            {
                CallEnded?.Invoke(CallId);
            });
        }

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
            var candidate = new RTCIceCandidate(new RTCIceCandidateInit()
            {
                sdpMid = sdpMid,
                sdpMLineIndex = (ushort)sdpMLineIndex,
                candidate = sdp
            });
            WebRtcIceCandidate?.Invoke(CallId, candidate);
        }

        private void OnWebRtcConnected()
        {
            _logger.Debug("WebRtc connection of link established.");
            ConnectionEstablished?.Invoke(CallId);

            // Restarted on every connect, and only when a logo is loaded.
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

        private void OnWebRtcClosed()
        {
            _logger.Debug("WebRtc connection of link closed.");
            Task.Run(() =>
            {
                DropPbxCall();
            });

            if (_dontSleepTimer.Enabled)
            {
                _dontSleepTimer.Stop();
            }
            UpdateOnAirState(new AudioStreamingInfo() { AudioStatus = LineAudioStatus.Idle });
        }

        private void OnSendDontSleepVideo(object sender, ElapsedEventArgs e)
        {
            // Milliseconds since the browser was last sent video. Example: with the last frame
            // 1200 ms ago, a tick sends the logo; while real video flows, the gap stays under 1000
            // ms and nothing is sent.
            var lastTxTimestamp = (DateTime.Now - _webRtcClient.LastVideoTx).TotalMilliseconds;
            if (lastTxTimestamp > 1000)
            {
                lock (_logoYUVBufferLock)
                {
                    if (_logoYUVBuffer == IntPtr.Zero) return;
                    // 4 frames on the first burst after connecting, then 1 per tick.
                    int count = _firstLogoTxBurst ? 4 : 1;
                    for (int i = 0; i < count; i++)
                    {
                        _webRtcClient.SendI420Video(_logoYUVBuffer, _logoYUVBufferLength, _logoYUVWidth, _logoYUVHeigth, _logoYUVStride);
                    }
                }
                _firstLogoTxBurst = false;
            }
        }

        private void OnWebRtcAudioReceived(short[] data)
        {
            IPbxClient pbxClient;
            lock (_pbxClientLock)
            {
                pbxClient = _pbxClient;
                // A FormatID of 0 or less means the line's format is not known yet. It is looked
                // up once, with the first audio after a line is bound.
                if (pbxClient != null && _pbxFormat.FormatID <= 0)
                {
                    _pbxFormat = GetPbxFormat(pbxClient);
                }
            }
            if (pbxClient == null)
            {
                return;
            }

            // The browser's audio also goes to NDI when an NDI output is active for this device,
            // studio and line.
            if (_ndiService.Sender.IsOutputActive(pbxClient.AccountIndex, ClientStudio, ClientDeviceName))
            {
                _ndiService.Sender.SendAudio(pbxClient.AccountIndex, ClientStudio, ClientDeviceName, data, 48000, 1, 0);
            }
            // Audio reaches the PBX only when the line uses the Pcm48kHzFormat format. The samples
            // are written as little-endian bytes into the shared packet.
            if (_pbxFormat.FormatID == PelvoNiaConstants.Pcm48kHzFormat.FormatID)
            {
                EndianConverter.ShortToByteLittleEndian(data, _audioReceivePacket.Payload);
                pbxClient.SendAudio(_audioReceivePacket, (uint)_audioReceivePacket.Payload.Length, _pbxFormat.FormatID);
            }
        }

        private void OnWebRtcVideoFrameReceived(VideoFrameBuffer frame)
        {
            // Read without the lock; frames arriving before a line is bound are dropped.
            var pbxClient = _pbxClient;
            if (pbxClient == null)
            {
                return;
            }
            UpdateVideoReceiveBuffer(frame);

            int accountIndex = pbxClient.AccountIndex;
            // NDI gets the frame only when this device and line hold a video licence, but
            // VideoReceived is raised either way.
            if (_videoLicenseState.HasLicense(ClientDeviceName, accountIndex))
            {
                _ndiService.Sender.SendVideo(accountIndex, ClientStudio, ClientDeviceName, _videoReceiveBuffer);
            }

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
                Format = _videoReceiveBuffer.Format
            };
            VideoReceived?.Invoke(videoArgs);
        }

        private bool IsOwnPbxClient(Guid pbxClientId)
        {
            // Events carrying another line's id, such as those of a line given up after a busy
            // retry, are ignored.
            return _pbxClient != null && _pbxClient.Id == pbxClientId;
        }

        private void OnPbxOutgoingCallCreated(Guid pbxClientId)
        {
            if (IsOwnPbxClient(pbxClientId))
            {
                _logger.Debug("Outgoing PBX call of WebRtc link to account {AccountIndex} created.", _pbxClient.AccountIndex);
                CallAdded?.Invoke(CallId, _pbxClient.AccountIndex);
                UpdateOnAirState(_pbxClient.AudioStreamingInfo);
            }
        }

        private void OnPbxCallAnsweredByRemote(Guid pbxClientId)
        {
            if (IsOwnPbxClient(pbxClientId))
            {
                _logger.Debug("Outgoing PBX call of WebRtc link answered by account {AccountIndex}.", _pbxClient.AccountIndex);
                try
                {
                    // The WebRTC offer is created only after the PBX side answers, so browser
                    // negotiation starts once the line is up. Errors are logged.
                    _webRtcClient.CreateOffer(true, SessionInfo.VideoSupport);
                }
                catch (Exception ex)
                {
                    _logger.Warning($"Exception: OnPbxCallAnsweredByRemote({pbxClientId}) : {ex.Message}");
                }
            }
        }

        private void OnPbxCallEnded(Guid pbxClientId)
        {
            if (IsOwnPbxClient(pbxClientId))
            {
                _logger.ForContext("PbxClientId", pbxClientId).Debug("Pbx call of WebRtc link ended.");
                lock (_pbxClientLock)
                {
                    // Cleared so that a later DropPbxCall does not drop a call that has already
                    // ended.
                    _pbxConnectionStarted = false;
                }
                CloseWebRtcConnection();
                FireCallEndedEvent();
            }
        }

        private void OnPbxTargetBusy(Guid pbxClientId)
        {
            _logger.ForContext("PbxClientId", pbxClientId).Debug("Pbx target of WebRtc link is busy.");
            // A busy line and a failed call are handled the same way.
            RaisePbxCallNotEstablished(pbxClientId);
        }

        private void OnPbxCallFailed(Guid pbxClientId)
        {
            _logger.ForContext("PbxClientId", pbxClientId).Debug("Pbx call of WebRtc link failed.");
            RaisePbxCallNotEstablished(pbxClientId);
        }

        private void RaisePbxCallNotEstablished(Guid pbxClientId)
        {
            var pbxClient = _pbxClient;
            if (pbxClient != null && pbxClient.Id == pbxClientId)
            {
                lock (_pbxClientLock)
                {
                    // The call never came up, so no drop is needed. The engine's retry calls
                    // StartPbxCall, which releases this line through ClearPbxClient.
                    _pbxConnectionStarted = false;
                }
                // Raised on the thread pool, so the engine's retry, which waits for its semaphore,
                // does not block the PBX callback.
                Task.Run(() => { PbxCallTargetBusy?.Invoke(CallId, pbxClient.AccountIndex); });
            }
        }

        private void OnPbxAudioReceived(Guid pbxClientId, RTPPacket rtpPacket)
        {
            // Only Pcm48kHzFormat payloads from this line are passed to the browser; other payload
            // types are dropped.
            if (IsOwnPbxClient(pbxClientId) && rtpPacket.Header.PayloadType == PelvoNiaConstants.Pcm48kHzFormat.FormatID)
            {
                _webRtcClient.SendAudio(rtpPacket.Payload);
            }
        }

        private void OnPbxAudioStreamingInfoUpdated(Guid pbxClientId)
        {
            if (IsOwnPbxClient(pbxClientId))
            {
                // The on-air state follows the line's audio streaming status each time it changes.
                UpdateOnAirState(_pbxClient.AudioStreamingInfo);
            }
        }
    }
}
