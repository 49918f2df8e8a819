/*
 * Manages browser (WebRTC) calls keyed by a generated call id and connects each to lines of a
 * hybrid device through the PBX. CreateNewConnection builds a handler, subscribes to it and stores
 * it. It then selects free lines of the link's device and studio and starts the PBX call;
 * selection and start run one call at a time under a semaphore. A busy or failed line is recorded
 * as excluded for that call, and selection runs again. The end paths shown (EndCall, the handler's
 * own end, PBX client removal, PBX disconnect, no free line) all go through RemoveCall. RemoveCall
 * raises CallRemoved once, then detaches and terminates the handler. Studio video is routed by
 * device name and account index to the call on that line.
 */
using BravoTo.Module.Core.ClientVideo;
using BravoTo.Module.Core.Models;
using BravoTo.Module.Core.Models.EventArgs;
using BravoTo.Module.Core.Ndi;
using BravoTo.Module.Core.Pbx;
using BravoTo.Module.Core.Services.VideoLicense;
using BravoTo.Module.GarvidexTHPbx.Client;
using BravoTo.Module.PelvoNia.Models;
using Serilog;
using SIPSorcery.Net;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace BravoTo.Module.Core.CollaborationTools.WebRtc
{
    /// <summary>
    /// Keeps the browser calls by call id: places each on free lines of the link's hybrid device,
    /// relays signalling and media events, and ends calls whose line or browser went away.
    /// </summary>
    internal class WebRtcCallEngine
    {
        /// <summary>
        /// Dual channel audio needs two lines, one for each channel.
        /// </summary>
        private const int DUAL_CHANNEL_LINE_COUNT = 2;

        private readonly IPbxClientsHandler _pbx;
        private readonly IVideoLicenseState _videoLicenseState;
        private readonly INdiStreamingService _ndiService;
        private readonly ILogger _logger;
        /// <summary>
        /// Keyed by the GUID string made in CreateNewConnection. Lookups by device and account
        /// index scan the values.
        /// </summary>
        private readonly ConcurrentDictionary<string, IWebRtcCallHandler> _calls = new ConcurrentDictionary<string, IWebRtcCallHandler>();
        /// <summary>
        /// Calls whose removal has started; a call is ended once, whoever ends it first.
        /// </summary>
        private readonly ConcurrentDictionary<string, byte> _endingCalls = new ConcurrentDictionary<string, byte>();
        /// <summary>
        /// Accounts that were busy or failed for a call, so a retry picks another line.
        /// </summary>
        private readonly ConcurrentDictionary<string, List<int>> _excludedAccounts = new ConcurrentDictionary<string, List<int>>();
        /// <summary>
        /// Line selection and call start run one at a time, so two calls never take the same line.
        /// </summary>
        private readonly SemaphoreSlim _lineSelectionSemaphore = new SemaphoreSlim(1, 1);

        /// <summary>
        /// Only read in CreateNewConnection, so SetSettings affects calls created afterwards, not
        /// running ones.
        /// </summary>
        private WebRtcSettings _settings;

        public event Action<string, RTCSessionDescriptionInit> WebRtcDescription;
        public event Action<string, RTCIceCandidate> WebRtcIceCandidate;
        public event Action<string, int> CallAdded;
        public event Action<string, int> CallConnectionEstablished;
        public event Action<string, int, CallEndedReason> CallRemoved;
        public event Action<CollaborationToolVideoReceivedEventArgs> VideoReceived;
        public event Action<string> WebRtcInitialized;
        public event Action<string, LineAudioStatus> OnAirStateChanged;

        public WebRtcCallEngine(IPbxClientsHandler pbx, WebRtcSettings settings, IVideoLicenseState videoLicenseState, IClientVideoProvider clientVideoProvider, INdiStreamingService ndiService, ILogger logger)
        {
            _pbx = pbx;
            _settings = settings;
            _videoLicenseState = videoLicenseState;
            _ndiService = ndiService;
            _logger = logger;

            // Studio video, PBX client removal and PBX disconnect all reach calls through these
            // handlers.
            clientVideoProvider.Video += OnClientVideo;
            _pbx.ClientRemoved += OnPbxClientRemoved;
            _pbx.Disconnected += OnPbxDisconnected;
        }

        public void SetSettings(WebRtcSettings settings)
        {
            _settings = settings;
        }

        /// <summary>
        /// Returns the new call id, or null when the link allows one connection only and already
        /// has one. Without a free line the call is removed at once with NoPbxClientAvailable.
        /// </summary>
        public async Task<string> CreateNewConnection(WebRtcSessionInfo sessionInfo, WebRtcClientSettingsInfo clientSettings, string clientInfo)
        {
            // While any stored call has the same session id, including one still dialling, a link
            // that disallows multiple connections gets null and no call is created.
            if (!sessionInfo.AllowMultipleConnections && IsAnyCallActive(sessionInfo.Id))
            {
                _logger.Information("WebRTC link {Label} is already in a call, further connections are not allowed.", sessionInfo.Label);
                return null;
            }

            string callId = Guid.NewGuid().ToString();
            var handler = WebRtcCallHandlerFactory.CreateCallHandler(callId, _settings, sessionInfo, clientSettings, _videoLicenseState, _ndiService, _logger);
            _logger.Debug("New WebRTC call {CallId} of link {Label} on device {DeviceName} studio {Studio} (client: {ClientInfo}).",
                callId, sessionInfo.Label, sessionInfo.Device?.Name, sessionInfo.Device?.Studio, clientInfo);

            // Subscribed before the handler is stored and before the PBX call starts, so no event
            // raised by StartPbxCall is missed.
            handler.CallAdded += OnHandlerCallAdded;
            handler.CallEnded += OnHandlerCallEnded;
            handler.ConnectionEstablished += OnHandlerConnectionEstablished;
            handler.PbxCallTargetBusy += OnHandlerPbxCallTargetBusy;
            handler.VideoReceived += OnHandlerVideoReceived;
            handler.WebRtcDescription += OnHandlerWebRtcDescription;
            handler.WebRtcIceCandidate += OnHandlerWebRtcIceCandidate;
            handler.OnAirStateChanged += OnHandlerOnAirStateChanged;
            // Stored before StartPbxCall, so SelectLines can skip this handler by reference and
            // RemoveCall can find it when no line is free.
            _calls[callId] = handler;

            // Raised before any line is chosen, so listeners know the id even if the call is
            // removed right after with NoPbxClientAvailable.
            WebRtcInitialized?.Invoke(callId);

            // The id is returned even when the call was already removed for lack of a line, so
            // IsCallActive may then be false.
            await StartPbxCall(handler);
            return callId;
        }

        public async Task SetWebRtcDescription(string callId, RTCSessionDescriptionInit description)
        {
            if (_calls.TryGetValue(callId, out var handler))
            {
                // An unknown call id is ignored here, as in the other per-call setters below.
                await handler.SetWebRtcDescription(description);
            }
        }

        public void SetWebRtcIceCandidate(string callId, RTCIceCandidateInit candidate)
        {
            if (_calls.TryGetValue(callId, out var handler))
            {
                handler.SetWebRtcIceCandidate(candidate);
            }
        }

        public void EndCall(string callId)
        {
            if (_calls.TryGetValue(callId, out var handler))
            {
                // The handler is ended first and then removed with reason Normal. If the handler's
                // own CallEnded arrives later, RemoveCall no longer finds the call and does
                // nothing.
                handler.EndCall();
                RemoveCall(callId, CallEndedReason.Normal);
            }
        }

        public void EndAllCalls()
        {
            // The keys are copied because EndCall removes entries during the loop.
            foreach (var callId in _calls.Keys.ToList())
            {
                EndCall(callId);
            }
        }

        public bool IsCallActive(string callId)
        {
            // ConcurrentDictionary.ContainsKey throws on a null key, so null and empty ids are
            // answered with false first.
            return !string.IsNullOrEmpty(callId) && _calls.ContainsKey(callId);
        }

        public bool IsAnyCallActive(string webRtcSessionId)
        {
            return _calls.Values.Any(h => h.SessionInfo.Id == webRtcSessionId);
        }

        public string GetCallId(string deviceName, int accountIndex)
        {
            // The device name is needed because calls on different devices can use the same
            // account index. When nothing matches, the default pair gives a null key.
            return _calls.FirstOrDefault(c => c.Value.ClientDeviceName == deviceName && c.Value.ClientAccountIndices.Contains(accountIndex)).Key;
        }

        public WebRtcSessionInfo GetSessionInfoOfActiveCall(string callId)
        {
            return _calls.TryGetValue(callId, out var handler) ? handler.SessionInfo : null;
        }

        public IEnumerable<CollaborationServerCallInfo> GetCallInfos()
        {
            return GetCallInfos(_calls.Values);
        }

        public IEnumerable<CollaborationServerCallInfo> GetCallInfos(string deviceName)
        {
            return GetCallInfos(_calls.Values.Where(h => h.ClientDeviceName == deviceName));
        }

        public IEnumerable<CollaborationServerCallInfo> GetCallInfos(string deviceName, int studio)
        {
            return GetCallInfos(_calls.Values.Where(h => h.ClientDeviceName == deviceName && h.ClientStudio == studio));
        }

        public void RequestVideoKeyFrame(string callId)
        {
            if (_calls.TryGetValue(callId, out var handler))
            {
                handler.RequestVideoKeyFrame();
            }
        }

        public bool SetRemoteQuality(string deviceName, int accountIndex, byte remoteQualityBits)
        {
            var callId = GetCallId(deviceName, accountIndex);
            if (callId != null && _calls.TryGetValue(callId, out var handler))
            {
                handler.SetRemoteQuality(remoteQualityBits);
                return true;
            }
            return false;
        }

        public void SetDualChannelAudioIndex(string callId, int channelIndex)
        {
            // Only dual channel handlers take a channel index; for other handlers the call does
            // nothing.
            if (_calls.TryGetValue(callId, out var handler) && handler is WebRtcDualChannelCallhandler dualChannelHandler)
            {
                dualChannelHandler.SetActiveChannelIndex(channelIndex);
            }
        }

        public void SetTalkback(string callId, int talkbackIndex)
        {
            if (_calls.TryGetValue(callId, out var handler))
            {
                handler.SetTalkbackActive(talkbackIndex);
            }
        }

        public int GetTalkback(string callId)
        {
            // 0 for an unknown call, as in the other getters below.
            return _calls.TryGetValue(callId, out var handler) ? handler.TalkbackIndex : 0;
        }

        public void SetTalkbackSlider(string callId, int talkbackSlider)
        {
            if (_calls.TryGetValue(callId, out var handler))
            {
                handler.SetTalkbackSlider(talkbackSlider);
            }
        }

        public int GetTalkbackSlider(string callId)
        {
            return _calls.TryGetValue(callId, out var handler) ? handler.TalkbackSlider : 0;
        }

        public int GetTalkbackChannel(string callId)
        {
            return _calls.TryGetValue(callId, out var handler) ? handler.TalkbackChannel : 0;
        }

        public LineAudioStatus GetOnAirState(string callId)
        {
            // An unknown call reports Disconnected.
            return _calls.TryGetValue(callId, out var handler) ? handler.OnAirState : LineAudioStatus.Disconnected;
        }

        public MediaStatistics GetMediaStatistics()
        {
            // Packet counts and bit rates are summed over all calls; with no calls every field
            // stays zero.
            var summary = new MediaStatistics
            {
                AudioStatistics = new CommonMediaStatistics(),
                VideoStatistics = new CommonMediaStatistics()
            };
            foreach (var handler in _calls.Values)
            {
                var stats = handler.GetMediaStats();
                summary.AudioStatistics.PacketsReceived += stats.AudioStatistics.PacketsReceived;
                summary.AudioStatistics.PacketsSent += stats.AudioStatistics.PacketsSent;
                summary.AudioStatistics.InboundBitRatePerSecond += stats.AudioStatistics.InboundBitRatePerSecond;
                summary.AudioStatistics.OutboundBitRatePerSecond += stats.AudioStatistics.OutboundBitRatePerSecond;
                summary.VideoStatistics.PacketsReceived += stats.VideoStatistics.PacketsReceived;
                summary.VideoStatistics.PacketsSent += stats.VideoStatistics.PacketsSent;
                summary.VideoStatistics.InboundBitRatePerSecond += stats.VideoStatistics.InboundBitRatePerSecond;
                summary.VideoStatistics.OutboundBitRatePerSecond += stats.VideoStatistics.OutboundBitRatePerSecond;
            }
            return summary;
        }

        public AudioStatistics GetAudioStatistics(string deviceName, int accountIndex)
        {
            var callId = GetCallId(deviceName, accountIndex);
            // Null when no call holds that device's account index.
            return callId != null && _calls.TryGetValue(callId, out var handler) ? handler.GetAudioStats() : null;
        }

        public VideoStatistics GetVideoStatistics(string deviceName, int accountIndex)
        {
            var callId = GetCallId(deviceName, accountIndex);
            return callId != null && _calls.TryGetValue(callId, out var handler) ? handler.GetVideoStats() : null;
        }

        private async Task StartPbxCall(IWebRtcCallHandler handler)
        {
            bool started = false;
            // The semaphore is held across selection and start. The handler records its line
            // before it awaits CreateCall, so the next selection already sees that account as
            // used.
            await _lineSelectionSemaphore.WaitAsync();
            try
            {
                var lines = SelectLines(handler);
                // An empty selection leaves started false, which ends the call below.
                if (lines.Any())
                {
                    await handler.StartPbxCall(lines);
                    started = true;
                }
            }
            catch (Exception ex)
            {
                _logger.Warning(ex, "Failed to start PBX call of WebRTC call {CallId}.", handler.CallId);
            }
            finally
            {
                // Released before the call is ended, so EndCall and RemoveCall run outside the
                // semaphore.
                _lineSelectionSemaphore.Release();
            }

            if (!started)
            {
                _logger.Information("No free line of device {DeviceName} studio {Studio} for WebRTC call {CallId}.", handler.ClientDeviceName, handler.ClientStudio, handler.CallId);
                handler.EndCall();
                RemoveCall(handler.CallId, CallEndedReason.NoPbxClientAvailable);
            }
        }

        /// <summary>
        /// Free, WebRTC-enabled lines of the link's device and studio, limited to the link's
        /// accounts (all when it names none) and not used by another call: one line, or two for
        /// dual channel audio. Empty when not enough lines are free.
        /// </summary>
        private List<IPbxClient> SelectLines(IWebRtcCallHandler handler)
        {
            var sessionInfo = handler.SessionInfo;
            // A link with DualChannelAudio settings needs 2 lines; any other link needs 1.
            int lineCount = sessionInfo.DualChannelAudio != null ? DUAL_CHANNEL_LINE_COUNT : 1;
            // Null AccountIndices becomes an empty set, which the filter below treats as no
            // restriction.
            var accountIndices = sessionInfo.AccountIndices ?? Enumerable.Empty<int>();
            // Accounts that were busy or failed earlier for this call; empty on the first attempt.
            var excluded = _excludedAccounts.TryGetValue(handler.CallId, out var list) ? list : new List<int>();

            // Accounts held by other calls on the same device. The handler itself is skipped, so
            // its own current line does not block it.
            var usedAccounts = _calls.Values
                .Where(h => h != handler && h.ClientDeviceName == handler.ClientDeviceName)
                .SelectMany(h => h.ClientAccountIndices)
                .ToList();

            // Example: the link allows accounts {1, 3}, accounts 1, 2 and 3 are available, and 1
            // was busy. Only 3 remains, so a single channel call gets 3, and a dual channel call
            // finds too few lines.
            var clients = _pbx.GetClientsOfStudio(handler.ClientDeviceName, handler.ClientStudio)
                .Where(c => c.IsAvailable && c.EnableWebRtc
                            && (!accountIndices.Any() || accountIndices.Contains(c.AccountIndex))
                            && !excluded.Contains(c.AccountIndex)
                            && !usedAccounts.Contains(c.AccountIndex))
                .OrderBy(c => c.AccountIndex);

            // Candidates arrive in ascending account index; OrderByVideoPreference then arranges
            // them by the link's VideoSupport before the needed count is taken.
            var lines = PbxLineSelection.OrderByVideoPreference(clients, sessionInfo.VideoSupport).Take(lineCount).ToList();
            // All or nothing: a dual channel call with only one free line gets an empty list.
            return lines.Count == lineCount ? lines : new List<IPbxClient>();
        }

        /// <summary>
        /// CallRemoved is raised while the call is still known, so listeners can look it up.
        /// </summary>
        private void RemoveCall(string callId, CallEndedReason reason)
        {
            // Returns for an unknown call. TryAdd succeeds for only one caller, so concurrent end
            // paths raise CallRemoved once.
            if (!_calls.TryGetValue(callId, out var handler) || !_endingCalls.TryAdd(callId, 0))
            {
                return;
            }

            _logger.Debug("WebRTC call {CallId} removed ({Reason}).", callId, reason);
            // FirstOrDefault reports account 0 when the handler never got a line, for example when
            // no line was free.
            CallRemoved?.Invoke(callId, handler.ClientAccountIndices.FirstOrDefault(), reason);

            // The call is removed from _calls only after CallRemoved is raised. The _endingCalls
            // entry goes last, and a late event arriving afterwards already fails the _calls
            // lookup.
            _calls.TryRemove(callId, out _);
            _excludedAccounts.TryRemove(callId, out _);
            _endingCalls.TryRemove(callId, out _);

            handler.CallAdded -= OnHandlerCallAdded;
            handler.CallEnded -= OnHandlerCallEnded;
            handler.ConnectionEstablished -= OnHandlerConnectionEstablished;
            handler.PbxCallTargetBusy -= OnHandlerPbxCallTargetBusy;
            handler.VideoReceived -= OnHandlerVideoReceived;
            handler.WebRtcDescription -= OnHandlerWebRtcDescription;
            handler.WebRtcIceCandidate -= OnHandlerWebRtcIceCandidate;
            handler.OnAirStateChanged -= OnHandlerOnAirStateChanged;
            // Terminated after its events are detached, so nothing it raises while shutting down
            // reaches the engine.
            handler.Terminate();
        }

        private IEnumerable<CollaborationServerCallInfo> GetCallInfos(IEnumerable<IWebRtcCallHandler> handlers)
        {
            var callInfos = new List<CollaborationServerCallInfo>();
            // ToList takes a copy so the loop is unaffected by calls being removed meanwhile.
            foreach (var handler in handlers.ToList())
            {
                var sessionInfo = handler.SessionInfo;
                // Falls back to the link's Label when the caller gave no full name.
                string displayName = string.IsNullOrEmpty(sessionInfo.FullName) ? sessionInfo.Label : sessionInfo.FullName;
                // One entry per line: a dual channel call yields two entries, and a call without a
                // line yields none.
                foreach (var accountIndex in handler.ClientAccountIndices)
                {
                    callInfos.Add(new CollaborationServerCallInfo
                    {
                        Tool = CollaborationToolType.WEBRTC,
                        HybridDeviceName = handler.ClientDeviceName,
                        Studio = handler.ClientStudio,
                        AccountIndex = accountIndex,
                        DisplayName = displayName,
                        City = sessionInfo.City,
                        IsNdiStreamingActive = _ndiService.Sender.IsOutputActive(accountIndex, handler.ClientStudio, handler.ClientDeviceName),
                        AudioCodec = handler.GetWebRtcAudioCodec(),
                        VideoCodec = handler.GetWebRtcVideoCodec()
                    });
                }
            }
            return callInfos;
        }

        private void OnHandlerCallAdded(string callId, int accountIndex)
        {
            CallAdded?.Invoke(callId, accountIndex);
        }

        private void OnHandlerCallEnded(string callId)
        {
            // An end reported by the handler is always recorded as Normal.
            RemoveCall(callId, CallEndedReason.Normal);
        }

        private void OnHandlerConnectionEstablished(string callId)
        {
            if (_calls.TryGetValue(callId, out var handler))
            {
                // Reports account 0 when the handler has no line.
                CallConnectionEstablished?.Invoke(callId, handler.ClientAccountIndices.FirstOrDefault());
            }
        }

        /// <summary>
        /// A busy or failing line is left out and the call moves on to the next free line; without
        /// one the call ends with NoPbxClientAvailable.
        /// </summary>
        private void OnHandlerPbxCallTargetBusy(string callId, int accountIndex)
        {
            // Ignored when the call is gone or already being removed, so no retry restarts an
            // ending call.
            if (!_calls.TryGetValue(callId, out var handler) || _endingCalls.ContainsKey(callId))
            {
                return;
            }
            // The first busy line creates the list and later ones are appended. Example: busy on
            // 1, then on 3, gives {1, 3}.
            _excludedAccounts.AddOrUpdate(callId, new List<int> { accountIndex }, (_, list) => { list.Add(accountIndex); return list; });
            // Not awaited. StartPbxCall catches its own exceptions and ends the call when no line
            // is left.
            _ = StartPbxCall(handler);
        }

        private void OnHandlerVideoReceived(CollaborationToolVideoReceivedEventArgs eventArgs)
        {
            VideoReceived?.Invoke(eventArgs);
        }

        private void OnHandlerWebRtcDescription(string callId, RTCSessionDescriptionInit description)
        {
            WebRtcDescription?.Invoke(callId, description);
        }

        private void OnHandlerWebRtcIceCandidate(string callId, RTCIceCandidate candidate)
        {
            WebRtcIceCandidate?.Invoke(callId, candidate);
        }

        private void OnHandlerOnAirStateChanged(string callId, LineAudioStatus onAirState)
        {
            OnAirStateChanged?.Invoke(callId, onAirState);
        }

        /// <summary>
        /// Studio video (hybrid client or NDI source) goes to the browser of the call on that line.
        /// </summary>
        private void OnClientVideo(ClientVideoEventArgs e)
        {
            // Video with no data, or for a line without a call, is dropped.
            var callId = GetCallId(e.DeviceName, e.AccountIndex);
            if (callId != null && e.Video != null && _calls.TryGetValue(callId, out var handler))
            {
                handler.SendVideoToRemoteClient(e.Video);
            }
        }

        private void OnPbxClientRemoved(Guid pbxClientId, int accountIndex, IEnumerable<int> studios, string deviceName)
        {
            // Ends only the call on that device and account; the studios go unused. Either line of
            // a dual channel call matches through ClientAccountIndices.
            var callId = GetCallId(deviceName, accountIndex);
            if (callId != null && _calls.TryGetValue(callId, out var handler))
            {
                handler.EndCall();
                RemoveCall(callId, CallEndedReason.PbxClientRemoved);
            }
        }

        private void OnPbxDisconnected()
        {
            // On PBX disconnect, every call on every device ends, with reason PbxClientRemoved.
            foreach (var callId in _calls.Keys.ToList())
            {
                if (_calls.TryGetValue(callId, out var handler))
                {
                    handler.EndCall();
                    RemoveCall(callId, CallEndedReason.PbxClientRemoved);
                }
            }
        }
    }
}
