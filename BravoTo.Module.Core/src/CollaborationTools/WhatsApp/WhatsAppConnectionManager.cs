/*
 * Manages WhatsApp voice calls for one device and studio by pairing WebRTC sessions with PBX
 * lines. Inbound calls go through HandleIncomingCall, which picks a line with TrySelectLine and
 * stores a WhatsAppWebRtcSession under its WhatsApp call ID. If that line reports busy or failure,
 * OnPbxOutgoingCallFailed moves the call to the next line, and _failoverInProgress keeps
 * OnSessionCallEnded from tearing it down meanwhile. A call arriving on a PBX line starts an
 * outbound WhatsApp call: OnPbxIncomingCall stores a WhatsAppOutboundSession under the normalized
 * number, builds an SDP offer and asks the 360dialog client to ring the customer, and
 * SetOutboundAnswer and NotifyOutboundAccepted later connect it. CleanupSession and
 * CleanupOutboundSession remove entries from these maps, and the constructor's event subscriptions
 * are undone in Dispose.
 */
namespace BravoTo.Module.Core.CollaborationTools.WhatsApp
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;
    using BravoTo.Module.GarvidexTHPbx.Client;
    using BravoTo.Module.GarvidexTHPbx.Constants;
    using BravoTo.Module.GarvidexTHPbx.Models;
    using BravoTo.Module.Core.CollaborationTools.MicrosoftTeams;
    using BravoTo.Module.Core.CollaborationTools.WebRtc;
    using BravoTo.Module.Core.Models;
    using BravoTo.Module.Core.Pbx;
    using BravoTo.Module.Common.Models;
    using BravoTo.Module.Domain.Enums;
    using BravoTo.Module.WebRtc;
    using Serilog;
    using SIPSorcery.Net;

    /// <summary>
    /// Handles WhatsApp voice calls delivered via Meta WhatsApp Calling API (WebRTC-based).
    /// Supports both inbound (customer-initiated) and outbound (agent-initiated) calls.
    /// </summary>
    public class WhatsAppConnectionManager : IDisposable
    {
        /// <summary>
        /// Together with _deviceName this selects which PBX lines belong to this manager, and it is
        /// passed to every session start and retarget.
        /// </summary>
        private readonly int _studio;
        private readonly string _deviceName;
        /// <summary>
        /// Shared handler that supplies candidate lines and raises registration and removal events
        /// for all devices, not only this one.
        /// </summary>
        private readonly IPbxClientsHandler _pbx;
        private readonly ILogger _logger;
        /// <summary>
        /// The lines used for WhatsApp; only lines added here deliver call, failure and audio
        /// events to this manager.
        /// </summary>
        private readonly WhatsAppPbxClients _pbxClients;
        /// <summary>
        /// Client for the Calling API, used to request outbound calls and to end them in
        /// CleanupOutboundSession.
        /// </summary>
        private readonly WhatsApp360DialogClient _api;
        /// <summary>
        /// Optional lazy key source; EnsureApiKey calls it only while the client still has no key.
        /// </summary>
        private readonly Func<Task<string>> _apiKeyResolver;
        /// <summary>
        /// Not readonly because SetWebRtcSettings replaces it; it is only read in
        /// CreateWebRtcClient, so a change affects sessions created afterwards.
        /// </summary>
        private WebRtcSettings _webRtcSettings;

        /// <summary>
        /// Both relay inbound session signalling; the first argument is the WhatsApp call ID.
        /// </summary>
        public event Action<string, string> SdpAnswerReady;
        public event Action<string, string> IceCandidateReady;
        public event Action<string> CallEstablished;
        public event Action<string> CallTerminatedByAgent;
        /// <summary>
        /// The first argument is the call key and the second the line's account index; for outbound
        /// calls CallAdded carries the normalized number instead of a call ID.
        /// </summary>
        public event Action<string, int> CallAdded;
        public event Action<string, int> CallConnectionEstablished;
        public event Action<string, int> CallRemoved;
        /// <summary>
        /// Arguments are call ID, account index, device name, studio and audio status; it is raised
        /// only for non-empty IDs.
        /// </summary>
        public event Action<string, int, string, int, BravoTo.Module.PelvoNia.Models.LineAudioStatus> CallStateChanged;

        private string _phoneNumberId = "";
        /// <summary>
        /// Inbound sessions keyed by WhatsApp call ID; a second call with the same ID is refused by
        /// HandleIncomingCall.
        /// </summary>
        private readonly ConcurrentDictionary<string, WhatsAppWebRtcSession> _sessions = new ConcurrentDictionary<string, WhatsAppWebRtcSession>();
        /// <summary>
        /// Outbound sessions keyed by the normalized number, so there is at most one per number and
        /// a new call to the same number replaces the old session.
        /// </summary>
        private readonly ConcurrentDictionary<string, WhatsAppOutboundSession> _outboundSessions = new ConcurrentDictionary<string, WhatsAppOutboundSession>();
        private readonly ConcurrentDictionary<Guid, string> _pendingAnswers = new ConcurrentDictionary<Guid, string>();
        /// <summary>
        /// Normalized number to the call ID returned by RequestCall; CleanupOutboundSession falls
        /// back to it when the session's own ID lacks the "wacid" prefix.
        /// </summary>
        private readonly ConcurrentDictionary<string, string> _activeCallIds = new ConcurrentDictionary<string, string>();
        /// <summary>
        /// WhatsApp call IDs that are currently being moved from one line
        /// to another. While a call is moved its original session is ended by the dying
        /// line, and without this guard the call monitor would see a terminated call and
        /// abort the retargeting.
        /// </summary>
        private readonly ConcurrentDictionary<string, byte> _failoverInProgress = new ConcurrentDictionary<string, byte>();

        /// <summary>
        /// Initializes a new instance of the <see cref="WhatsAppConnectionManager"/> class.
        /// </summary>
        public WhatsAppConnectionManager(int studio, string deviceName, IPbxClientsHandler pbx, WebRtcSettings webRtcSettings, ILogger logger, string apiKey = "", WhatsAppApiOptions apiOptions = null, Func<Task<string>> apiKeyResolver = null)
        {
            this._studio = studio;
            this._deviceName = deviceName;
            this._pbx = pbx;
            this._webRtcSettings = webRtcSettings;
            this._logger = logger;
            this._apiKeyResolver = apiKeyResolver;
            // A null apiOptions is replaced by default options so the client always has settings.
            this._api = new WhatsApp360DialogClient(apiOptions ?? new WhatsAppApiOptions(), logger, apiKey);
            this._pbxClients = new WhatsAppPbxClients(studio, logger);

            // Busy and failed events share one handler, so both trigger the same failover path for
            // inbound calls.
            this._pbxClients.IncomingCall += OnPbxIncomingCall;
            this._pbxClients.CallTerminated += OnPbxCallTerminated;
            this._pbxClients.TargetBusy += OnPbxOutgoingCallFailed;
            this._pbxClients.CallFailed += OnPbxOutgoingCallFailed;
            this._pbxClients.AudioReceived += OnPbxAudioReceived;
            this._pbx.ClientRegistered += OnPbxClientRegistered;
            this._pbx.ClientRemoved += OnPbxClientRemoved;

            // Lines already registered with WhatsApp enabled are added now; lines registered later
            // arrive through OnPbxClientRegistered.
            foreach (IPbxClient client in _pbx.GetClientsOfStudio(deviceName, studio))
            {
                if (client.EnableWhatsApp == true)
                {
                    AddAutoRegisteredPbxClient(client);
                }
            }
        }

        /// <summary>
        /// Adds a PBX client that was automatically registered to the PBX clients list.
        /// </summary>
        private void AddAutoRegisteredPbxClient(IPbxClient client)
        {
            // Logs only when AddClient reports success; the result is otherwise ignored.
            if (_pbxClients.AddClient(client) == true)
            {
                _logger.Debug("Pbx account {AccountIndex} successfully added to WhatsApp call manager.", client.AccountIndex);
            }
        }

        public bool SetApiKey(string apiKey)
        {
            return _api.SetApiKey(apiKey);
        }

        public void SetApiOptions(WhatsAppApiOptions apiOptions)
        {
            _api.SetApiOptions(apiOptions);
        }


        /// <summary>
        /// Updates the WebRTC settings used for new WhatsApp call sessions.
        /// </summary>
        public void SetWebRtcSettings(WebRtcSettings settings)
        {
            // Sessions already running keep the WebRTC client they were built with.
            _webRtcSettings = settings;
        }

        #region IDisposable

        public void Dispose()
        {
            // Detaching from the shared PBX handler first stops new lines from being added while
            // the rest is torn down.
            _pbx.ClientRegistered -= OnPbxClientRegistered;
            _pbx.ClientRemoved -= OnPbxClientRemoved;

            _pbxClients.IncomingCall -= OnPbxIncomingCall;
            _pbxClients.CallTerminated -= OnPbxCallTerminated;
            _pbxClients.TargetBusy -= OnPbxOutgoingCallFailed;
            _pbxClients.CallFailed -= OnPbxOutgoingCallFailed;
            _pbxClients.AudioReceived -= OnPbxAudioReceived;
            _pbxClients.Dispose();

            // Handlers are detached before each dispose so a session ending during disposal does
            // not call back into the cleanup methods.
            foreach (WhatsAppWebRtcSession session in _sessions.Values)
            {
                session.CallEnded -= OnSessionCallEnded;
                session.SdpAnswerReady -= OnSessionSdpAnswerReady;
                session.IceCandidateReady -= OnSessionIceCandidateReady;
                session.CallEstablished -= OnSessionCallEstablished;
                session.Dispose();
            }
            _sessions.Clear();

            foreach (WhatsAppOutboundSession session in _outboundSessions.Values)
            {
                session.Dispose();
            }
            _outboundSessions.Clear();
        }

        #endregion

        #region Inbound calls (customer-initiated)

        /// <summary>
        /// Returns false on a duplicate call ID, when no line is free, when a concurrent add wins,
        /// or when the session fails to start; true only after CallAdded is raised.
        /// </summary>
        public async Task<bool> HandleIncomingCall(string whatsAppCallId, string fromNumber, string fromName, string sdpOffer)
        {
            if (_sessions.ContainsKey(whatsAppCallId) == true)
            {
                _logger.Debug("WhatsApp call {CallId} already active.", whatsAppCallId);
                return false;
            }

            // An empty exclusion list lets any available WhatsApp line be chosen for a new call.
            if (TrySelectLine(Enumerable.Empty<int>(), out IPbxClient pbxClient) == false)
            {
                _logger.Warning("No PBX client available for incoming WhatsApp call {CallId}.", whatsAppCallId);
                return false;
            }
            _logger.Debug("Incoming WhatsApp call from {Number} on line {Line} (call {CallId}).", fromNumber, pbxClient.AccountIndex, whatsAppCallId);

            IWebRtcClient webRtcClient = CreateWebRtcClient();
            var session = new WhatsAppWebRtcSession(whatsAppCallId, fromNumber, fromName, webRtcClient, pbxClient, _logger);

            session.SdpAnswerReady += OnSessionSdpAnswerReady;
            session.IceCandidateReady += OnSessionIceCandidateReady;
            session.CallEstablished += OnSessionCallEstablished;
            session.CallEnded += OnSessionCallEnded;
            // The lambda reads session.PbxAccountIndex when the event fires, so after a retarget
            // it reports the new line.
            session.AudioStateChanged += (string id, BravoTo.Module.PelvoNia.Models.LineAudioStatus status) => { if (!string.IsNullOrEmpty(id)) CallStateChanged?.Invoke(id, session.PbxAccountIndex, _deviceName, _studio, status); };

            // Guards against a concurrent call with the same ID slipping in after the ContainsKey
            // check; the losing session is disposed before it is started.
            if (_sessions.TryAdd(whatsAppCallId, session) == false)
            {
                session.Dispose();
                return false;
            }

            try
            {
                // The session is already in _sessions here, so events raised during Start, such as
                // CallEstablished, can find it by ID.
                await session.Start(sdpOffer, _studio);
            }
            catch (Exception ex)
            {
                _logger.Warning(ex, "Unable to start incoming WhatsApp call {CallId} on line {Line}.", whatsAppCallId, pbxClient.AccountIndex);
                // Terminate stops the call, then CleanupSession detaches the handlers, removes the
                // entry and disposes it.
                session.Terminate();
                CleanupSession(whatsAppCallId);
                return false;
            }

            CallAdded?.Invoke(whatsAppCallId, pbxClient.AccountIndex);
            return true;
        }

        private bool TrySelectLine(IEnumerable<int> excludedAccounts, out IPbxClient pbxClient)
        {
            IEnumerable<IPbxClient> availableClients = _pbx
                .GetClientsOfStudio(_deviceName, _studio)
                .Where(c => c.IsAvailable == true && c.EnableWhatsApp == true && excludedAccounts.Contains(c.AccountIndex) == false)
                .OrderBy(c => c.AccountIndex);
            pbxClient = PbxLineSelection.OrderByVideoPreference(availableClients, false).FirstOrDefault();
            if (pbxClient == null)
            {
                return false;
            }

            // Registering the chosen line makes its busy, failed and terminated events reach this
            // manager.
            _pbxClients.AddClient(pbxClient);
            return true;
        }

        /// <summary>
        /// Called when a PBX line is busy or fails to take an incoming WhatsApp call.
        /// Moves the call to the next available line if present or terminates it if no alternative exists.
        /// </summary>
        private void OnPbxOutgoingCallFailed(Guid pbxClientId, int accountIndex)
        {
            // Only inbound sessions are searched, so a failure on a line running an outbound call
            // returns here without action.
            WhatsAppWebRtcSession session = _sessions.Values.FirstOrDefault(s => s.PbxClientId == pbxClientId);
            if (session == null)
            {
                return;
            }

            string whatsAppCallId = session.WhatsAppCallId;
            // TryAdd lets only one failover run per call at a time; the flag also makes
            // OnSessionCallEnded ignore the old line's session end.
            if (_failoverInProgress.TryAdd(whatsAppCallId, 0) == false)
            {
                // Another line already reported this call as failed while it is being moved - avoid double failover.
                _logger.Debug("Failover for WhatsApp call {CallId} is already running.", whatsAppCallId);
                return;
            }

            _logger.Debug("Line {AccountIndex} unable to take WhatsApp call {CallId}. Try next line.", accountIndex, whatsAppCallId);

            // Retargeting awaits session work, so it runs off the PBX event thread.
            Task.Run(async () =>
            {
                try
                {
                    session.TriedAccountIndices.Add(accountIndex);
                    if (TrySelectLine(session.TriedAccountIndices, out IPbxClient nextPbxClient) == true)
                    {
                        try
                        {
                            await session.RetargetPbxClient(nextPbxClient, _studio);
                            // Listeners see the move as removal from the old line followed by an
                            // addition on the new one.
                            CallRemoved?.Invoke(whatsAppCallId, accountIndex);
                            CallAdded?.Invoke(whatsAppCallId, nextPbxClient.AccountIndex);
                            return;
                        }
                        catch (Exception ex)
                        {
                            _logger.Debug(ex, "Unable to move WhatsApp call {CallId} to line {AccountIndex}.", whatsAppCallId, nextPbxClient.AccountIndex);
                        }
                    }

                    _logger.Warning("No PBX client available for WhatsApp call from {Number}. Call terminated.", session.FromNumber);
                    // With no line left, the failing line's call is dropped, the WebRTC side is
                    // ended, listeners are told, and the session is removed.
                    _pbxClients.DropCall(pbxClientId);
                    session.Terminate();
                    CallRemoved?.Invoke(whatsAppCallId, accountIndex);
                    CallTerminatedByAgent?.Invoke(whatsAppCallId);
                    CleanupSession(whatsAppCallId);
                }
                finally
                {
                    // Cleared in finally so a later failure on the new line can start another
                    // failover for the same call.
                    _failoverInProgress.TryRemove(whatsAppCallId, out _);
                }
            });
        }

        /// <summary>
        /// Finds the outbound session whose key matches the normalized number and passes it the
        /// customer's SDP answer; an unknown number is only logged.
        /// </summary>
        public void SetOutboundAnswer(string toNumber, string whatsAppCallId, string sdpAnswer)
        {
            string normalizedNumber = NormalizeNumber(toNumber);
            _logger.Debug("Looking up outgoing WhatsApp session for {Number} among {ActiveCount} active outgoing call(s).", toNumber, _outboundSessions.Count);

            // Keys are already normalized, so "+4930" and "4930" both match the key "4930".
            string key = _outboundSessions.Keys.FirstOrDefault(k => NormalizeNumber(k) == normalizedNumber);
            // The key can disappear between the scan and the lookup if the session is cleaned up
            // concurrently.
            if (key == null || _outboundSessions.TryGetValue(key, out WhatsAppOutboundSession session) == false)
            {
                _logger.Debug("Incoming WhatsApp call {CallId} from {Number} answered, but call not found.", whatsAppCallId, toNumber);
                return;
            }

            _logger.Debug("Customer answered outgoing WhatsApp call {CallId} to {Number} - connecting audio.", whatsAppCallId, toNumber);
            session.SetRemoteAnswer(whatsAppCallId, sdpAnswer);
        }

        #endregion

        #region Call termination

        /// <summary>
        /// Inbound sessions are checked first by key, then outbound ones by call ID; an unknown ID
        /// does nothing.
        /// </summary>
        public void TerminateCall(string whatsAppCallId)
        {
            if (_sessions.TryGetValue(whatsAppCallId, out WhatsAppWebRtcSession session) == true)
            {
                _logger.Debug("Terminating incoming WhatsApp call {CallId}", whatsAppCallId);
                session.Terminate();
                CleanupSession(whatsAppCallId);
                return;
            }

            WhatsAppOutboundSession outboundSession = _outboundSessions.Values.FirstOrDefault(s => s.WhatsAppCallId == whatsAppCallId);
            if (outboundSession != null)
            {
                // The number is read before Terminate because outbound cleanup is keyed by number.
                string toNumber = outboundSession.ToNumber;
                _logger.Debug("Terminating outgoing WhatsApp call {CallId}", whatsAppCallId);
                outboundSession.Terminate();
                CleanupOutboundSession(toNumber);
            }
        }

        /// <summary>
        /// Ends the inbound call on the line if there is one, otherwise the outbound one; returns
        /// true only when a session was ended.
        /// </summary>
        public bool TerminateCallByLine(int accountIndex)
        {
            _logger.Debug("TerminateCallByLine called for account {AccountIndex}", accountIndex);

            WhatsAppWebRtcSession session = _sessions.Values.FirstOrDefault(s => s.PbxAccountIndex == accountIndex);
            if (session != null)
            {
                session.Terminate();
                CleanupSession(session.WhatsAppCallId);
                return true;
            }

            var outboundKv = _outboundSessions.FirstOrDefault(s => s.Value.PbxAccountIndex == accountIndex);
            // A default KeyValuePair has a null Key, which marks no match.
            if (outboundKv.Key != null)
            {
                outboundKv.Value.Terminate();
                CleanupOutboundSession(outboundKv.Key);
                return true;
            }

            return false;
        }

        public string GetOutboundCallIdByLine(int accountIndex)
        {
            var outboundKv = _outboundSessions.FirstOrDefault(s => s.Value.PbxAccountIndex == accountIndex);
            if (outboundKv.Key == null)
            {
                // An empty string signals that no outbound call runs on this line.
                return "";
            }
            return outboundKv.Value.WhatsAppCallId;
        }

        #endregion

        #region Properties & statistics

        /// <summary>
        /// Counts inbound calls only; outbound sessions are not included.
        /// </summary>
        public int ActiveCallCount => _sessions.Count;

        /// <summary>
        /// Unlike automatic registration, this adds the line without checking EnableWhatsApp.
        /// </summary>
        public void AddPbxClient(IPbxClient client)
        {
            _pbxClients.AddClient(client);
            _logger.Debug("WhatsApp PBX client added manually: account {AccountIndex}", client.AccountIndex);
        }

        /// <summary>
        /// Builds one entry per inbound and outbound session; the inbound display name falls back
        /// to the number when no name is known, and video is always reported as none.
        /// </summary>
        public IEnumerable<CollaborationServerCallInfo> GetActiveCallInfos()
        {
            var activeCallInfos = new List<CollaborationServerCallInfo>();
            foreach (WhatsAppWebRtcSession session in _sessions.Values)
            {
                activeCallInfos.Add(new CollaborationServerCallInfo
                {
                    Tool = CollaborationToolType.WHATSAPP,
                    HybridDeviceName = _deviceName,
                    Studio = _studio,
                    AccountIndex = session.PbxAccountIndex,
                    DisplayName = string.IsNullOrEmpty(session.FromName) ? session.FromNumber : session.FromName,
                    AudioCodec = GetNegotiatedAudioCodec(session.GetAudioStatistics()),
                    VideoCodec = GarvidexVideoCodec.None
                });
            }
            foreach (WhatsAppOutboundSession session in _outboundSessions.Values)
            {
                activeCallInfos.Add(new CollaborationServerCallInfo
                {
                    Tool = CollaborationToolType.WHATSAPP,
                    HybridDeviceName = _deviceName,
                    Studio = _studio,
                    AccountIndex = session.PbxAccountIndex,
                    DisplayName = session.ToNumber,
                    AudioCodec = GetNegotiatedAudioCodec(session.GetAudioStatistics()),
                    VideoCodec = GarvidexVideoCodec.None
                });
            }
            return activeCallInfos;
        }

        /// <summary>
        /// Null statistics map to no codec; otherwise the codec of the inbound audio stream is
        /// converted to the PBX codec type.
        /// </summary>
        private static GarvidexAudioCodec GetNegotiatedAudioCodec(WebRtcAudioStatistics stats)
        {
            return stats == null ? GarvidexAudioCodec.None : WebRtcAudioCodecMapper.ToGarvidexAudioCodec(stats.InboundStats.Codec);
        }

        /// <summary>
        /// Gets the audio statistics of the incoming or outgoing call on the given line.
        /// </summary>
        public WebRtcAudioStatistics GetAudioStatistics(int accountIndex)
        {
            // An inbound session on the line is preferred; null is returned when neither kind of
            // session uses it.
            WhatsAppWebRtcSession session = _sessions.Values.FirstOrDefault(s => s.PbxAccountIndex == accountIndex);
            if (session != null)
            {
                return session.GetAudioStatistics();
            }
            WhatsAppOutboundSession outbound = _outboundSessions.Values.FirstOrDefault(s => s.PbxAccountIndex == accountIndex);
            return outbound?.GetAudioStatistics();
        }

        /// <summary>
        /// Only audio is summed across all sessions; the video statistics stay as freshly created.
        /// </summary>
        public MediaStatistics GetMediaStatistics()
        {
            var totalStatistics = new MediaStatistics
            {
                AudioStatistics = new CommonMediaStatistics(),
                VideoStatistics = new CommonMediaStatistics()
            };

            foreach (WhatsAppWebRtcSession session in _sessions.Values)
            {
                AddInto(totalStatistics.AudioStatistics, session.GetAudioStatistics());
            }
            foreach (WhatsAppOutboundSession session in _outboundSessions.Values)
            {
                AddInto(totalStatistics.AudioStatistics, session.GetAudioStatistics());
            }

            return totalStatistics;
        }

        /// <summary>
        /// Null statistics are skipped. Bit rates are added as well as packet counts, so two calls
        /// at 32 and 48 kbit/s give a total of 80.
        /// </summary>
        private static void AddInto(CommonMediaStatistics total, WebRtcAudioStatistics audio)
        {
            if (audio == null)
            {
                return;
            }
            total.PacketsReceived += audio.PacketsReceived;
            total.PacketsSent += audio.PacketsSent;
            total.InboundBitRatePerSecond += audio.InboundBitRatePerSecond;
            total.OutboundBitRatePerSecond += audio.OutboundBitRatePerSecond;
        }

        #endregion

        #region PBX event handling

        private void OnPbxClientRegistered(IPbxClient client)
        {
            // Applies the same device, studio and WhatsApp filter that the constructor uses on
            // startup.
            if (client.DeviceName == _deviceName && client.AllStudios.Contains(this._studio) && client.EnableWhatsApp == true)
            {
                AddAutoRegisteredPbxClient(client);
            }
        }

        private void OnPbxClientRemoved(Guid pbxClientId, int accountIndex, IEnumerable<int> studios, string deviceName)
        {
            // Removes the line from the WhatsApp set whatever its device or studio; sessions on
            // that line are not touched here.
            _pbxClients.TryRemoveClient(pbxClientId);
        }

        /// <summary>
        /// Creates an outgoing WhatsApp session and requests a WhatsApp call to the number dialed by the PBX line.
        /// </summary>
        /// <param name="pbxClientId">Unique ID of the registered PBX client (line).</param>
        /// <param name="accountIndex">Line index used for the outgoing call.</param>
        /// <param name="number">Target WhatsApp phone number.</param>
        private void OnPbxIncomingCall(Guid pbxClientId, int accountIndex, string number)
        {
            // Normalizing first makes the dictionary key match later lookups that normalize their
            // input too.
            number = NormalizeNumber(number);
            _logger.Debug("Starting outgoing WhatsApp call to {Number} via PBX account {AccountIndex}.", number, accountIndex);

            // Only lines in _pbxClients can start a WhatsApp call; otherwise the request is logged
            // and dropped.
            if (_pbxClients.TryGetClient(pbxClientId, out IPbxClient pbxClient) == false)
            {
                _logger.Warning("Unable to start outgoing WhatsApp call to {Number}. PBX client {PbxClientId} not registered.", number, pbxClientId);
                return;
            }

            // An existing session for the same number is replaced; if it later raises CallEnded,
            // IsCurrentOutboundSession keeps it from removing the new one.
            if (_outboundSessions.TryRemove(number, out WhatsAppOutboundSession oldSession))
            {
                oldSession.Dispose();
            }

            IWebRtcClient webRtcClient = CreateWebRtcClient();
            var session = new WhatsAppOutboundSession(number, webRtcClient, pbxClient, _logger);
            // Always reports removal, but cleans up only while this session is still the one
            // stored for the number.
            session.CallEnded += (string callId) =>
            {
                _logger.Debug("Outgoing WhatsApp call to {Number} ended (call {CallId}).", number, callId);
                CallRemoved?.Invoke(callId, accountIndex);
                if (IsCurrentOutboundSession(number, session))
                {
                    CleanupOutboundSession(number);
                }
            };
            session.AudioStateChanged += (string callId, BravoTo.Module.PelvoNia.Models.LineAudioStatus status) => { if (!string.IsNullOrEmpty(callId)) CallStateChanged?.Invoke(callId, accountIndex, _deviceName, _studio, status); };

            _outboundSessions.TryAdd(number, session);

            // The number stands in as the call key here because no WhatsApp call ID exists yet.
            CallAdded?.Invoke(number, accountIndex);

            // Establish the audio part before asking the customer to pick up. The SDP offer must be
            // complete before the call is requested.
            // Done asynchronously because audio setup may take up to 10 s.
            Task.Run(async () =>
            {
                // A failed setup drops the line's call and removes the session, unless a newer
                // call to the same number has replaced the session meanwhile.
                void DropCallIfCurrent()
                {
                    if (IsCurrentOutboundSession(number, session))
                    {
                        _pbxClients.DropCall(pbxClientId);
                        CleanupOutboundSession(number);
                    }
                }

                try
                {
                    // RunContinuationsAsynchronously keeps the awaiting code from running inline
                    // on the thread that raises SdpOfferReady.
                    var offerTcs = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
                    // Subscribed before CreateOffer so an offer raised during CreateOffer is not
                    // missed.
                    session.SdpOfferReady += (string _, string sdp) => offerTcs.TrySetResult(sdp);
                    session.CreateOffer();

                    // Whichever finishes first wins; if the 10000 ms delay completes before the
                    // offer, the setup counts as timed out.
                    if (await Task.WhenAny(offerTcs.Task, Task.Delay(10000)) != offerTcs.Task)
                    {
                        _logger.Warning("Unable to start outgoing WhatsApp call to {Number}. WebRTC audio setup timed out (10 s).", number);
                        DropCallIfCurrent();
                        return;
                    }

                    // The offer task has already completed here, so this await only unwraps the
                    // SDP.
                    string sdpOffer = await offerTcs.Task;
                    _logger.Debug("Local WebRTC audio offer ready for outgoing call to {Number} ({Length} bytes).", number, sdpOffer?.Length ?? 0);

                    // The key is resolved lazily, right before the first API call that needs it.
                    await EnsureApiKey();

                    // Trigger the call via 360dialog API - WhatsApp rings the customer.
                    _logger.Debug("Requesting outgoing WhatsApp call to {Number} for device {Device} studio {Studio} on line {AccountIndex} (API key configured: {HasApiKey}).", number, _deviceName, _studio, accountIndex, _api.HasApiKey);
                    WhatsAppCallConnectResult result = await _api.RequestCall(number, sdpOffer);
                    if (result.Success == false)
                    {
                        // A failed request drops the PBX call so the caller on the line is not
                        // left waiting.
                        DropCallIfCurrent();
                        return;
                    }

                    string whatsAppCallId = result.CallId;
                    // An empty call ID leaves the session without one and nothing is tracked in
                    // _activeCallIds.
                    if (string.IsNullOrEmpty(whatsAppCallId) == false)
                    {
                        session.Set360CallId(whatsAppCallId);
                        _activeCallIds[number] = whatsAppCallId;
                    }

                    // WhatsApp may return the customer's SDP answer as part of the call.connect API response
                    // (observed with the 360dialog Test Environment). The webhook event may never arrive in
                    // that case, so the call would stay on hold music - connect the audio right away.
                    if (string.IsNullOrEmpty(result.ImmediateSdpAnswer) == false)
                    {
                        _logger.Debug("WhatsApp Calling API returned the customer's answer immediately for call {CallId} to {Number} - connecting audio now.", whatsAppCallId, number);
                        session.SetRemoteAnswer(whatsAppCallId, result.ImmediateSdpAnswer);
                    }

                    _logger.Debug("Outgoing WhatsApp call to {Number} ringing (call {CallId}).", number, whatsAppCallId);
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "Failed to start outgoing WhatsApp call to {Number}.", number);
                    // Any exception during setup ends the line's call in the same way as a
                    // timeout.
                    DropCallIfCurrent();
                }
            });
        }

        /// <summary>
        /// True only while the stored session for the number is the given instance, so stale
        /// sessions cannot act on a replacement.
        /// </summary>
        private bool IsCurrentOutboundSession(string number, WhatsAppOutboundSession session)
        {
            return _outboundSessions.TryGetValue(number, out WhatsAppOutboundSession current) && current == session;
        }

        public bool HasOutboundSession(string toNumber)
        {
            string normalized = NormalizeNumber(toNumber);
            // Compares normalized forms, so a number with or without a leading '+' finds the same
            // session.
            return _outboundSessions.Keys.Any(k => NormalizeNumber(k) == normalized);
        }

        public bool OwnsOutboundCall(string toNumber, string callId)
        {
            // A call belongs to this manager when FindOutboundSession matches it by ID or by
            // number.
            return FindOutboundSession(toNumber, callId) != null;
        }

        /// <summary>
        /// Finds the outgoing session either by WhatsApp call ID (preferred) or by the called phone number.
        /// Outgoing calls dialed from WhatsApp Business remain pending in the Calling API until accept/connect
        /// creates the WhatsApp call ID, so the number-based lookup covers the early ringing phase as well.
        /// Only sessions without a confirmed WhatsApp call ID are eligible for number-based lookups.
        /// </summary>
        private WhatsAppOutboundSession FindOutboundSession(string toNumber, string callId)
        {
            if (string.IsNullOrEmpty(callId) == false)
            {
                WhatsAppOutboundSession sessionById = _outboundSessions.Values.FirstOrDefault(s => s.WhatsAppCallId == callId);
                if (sessionById != null)
                {
                    return sessionById;
                }
            }

            string normalizedNumber = NormalizeNumber(toNumber);
            // A null call ID is treated as empty. Example: a session whose ID starts with "wacid"
            // no longer matches by number, so an event with a different call ID for that number
            // returns null.
            return _outboundSessions.Values.FirstOrDefault(s => NormalizeNumber(s.ToNumber) == normalizedNumber
                                                               && (s.WhatsAppCallId ?? "").StartsWith("wacid") == false);
        }

        public void NotifyOutboundAccepted(string toNumber, string callId)
        {
            // Events for calls of other managers find no session and are only logged.
            WhatsAppOutboundSession session = FindOutboundSession(toNumber, callId);
            if (session == null)
            {
                _logger.Debug("Outgoing WhatsApp call {CallId} to {Number} accepted, but call not found (foreign call ignored).", callId, toNumber);
                return;
            }

            Guid pbxClientId = session.PbxClientId;
            // The line must still be registered, otherwise the PBX side cannot be answered.
            if (_pbxClients.TryGetClient(pbxClientId, out IPbxClient pbxClient) == false)
            {
                _logger.Warning("Outgoing WhatsApp call {CallId} to {Number} accepted, but PBX account {AccountIndex} not registered.", callId, toNumber, session.PbxAccountIndex);
                return;
            }

            _logger.Debug("Outgoing WhatsApp call to {Number} answered on line {AccountIndex} (call {CallId}).", toNumber, session.PbxAccountIndex, callId);

            // Runs in the background so the caller is not blocked while the PBX call is answered.
            Task.Run(async () =>
            {
                try
                {
                    session.SetCustomerAccepted(); // until now the call audio was put on hold
                    await _pbxClients.AnswerCall(pbxClientId);
                    // Raised with the call ID passed in, after the PBX call has been answered.
                    CallConnectionEstablished?.Invoke(callId, session.PbxAccountIndex);
                }
                catch (Exception ex)
                {
                    _logger.Warning(ex, "Failed to connect accepted WhatsApp call {CallId} to {Number}.", callId, toNumber);
                }
            });
        }

        private void OnPbxCallTerminated(Guid pbxClientId, int accountIndex)
        {
            _logger.Debug("WhatsApp PBX call terminated on account {AccountIndex}", accountIndex);

            // Only outbound sessions on this line are cleaned up; inbound sessions are not touched
            // by this handler.
            KeyValuePair<string, WhatsAppOutboundSession> outboundKv = _outboundSessions.FirstOrDefault(s => s.Value.PbxAccountIndex == accountIndex);
            if (outboundKv.Key != null)
            {
                CleanupOutboundSession(outboundKv.Key);
            }
        }

        private void OnPbxAudioReceived(Guid pbxClientId, RTPPacket rtpPacket)
        {
            // Audio from lines not registered with this manager is ignored.
            if (_pbxClients.TryGetClient(pbxClientId, out IPbxClient pbxClient) == false)
            {
                return;
            }

            WhatsAppOutboundSession outboundSession = _outboundSessions.Values.FirstOrDefault(s => s.PbxAccountIndex == pbxClient.AccountIndex);
            // Only packets whose payload type equals the 48 kHz PCM format ID are forwarded; other
            // payload types are dropped, and only outbound sessions get audio from this handler.
            if (outboundSession != null && rtpPacket.Header.PayloadType == PelvoNiaConstants.Pcm48kHzFormat.FormatID)
            {
                outboundSession.SendAudioToWebRtc(rtpPacket.Payload);
            }
        }

        #endregion

        #region WebRTC session event handling

        private void OnSessionSdpAnswerReady(string callId, string sdp)
        {
            _logger.Debug("SDP answer ready for incoming call {CallId}", callId);
            SdpAnswerReady?.Invoke(callId, sdp);
        }

        private void OnSessionIceCandidateReady(string callId, string candidate)
        {
            IceCandidateReady?.Invoke(callId, candidate);
        }

        private void OnSessionCallEstablished(string callId)
        {
            // CallEstablished is always raised; CallConnectionEstablished only while the session
            // is still stored, because the line index is needed.
            CallEstablished?.Invoke(callId);
            if (_sessions.TryGetValue(callId, out WhatsAppWebRtcSession session))
            {
                CallConnectionEstablished?.Invoke(callId, session.PbxAccountIndex);
            }
        }

        private void OnSessionCallEnded(string callId)
        {
            // A call being moved to another line ends its old session, which must not be treated
            // as the end of the call.
            if (_failoverInProgress.ContainsKey(callId))
            {
                _logger.Debug("Call ended for {CallId} while moving it to another line.", callId);
                return; // the call is moved to another line - not really terminated
            }
            if (_sessions.TryGetValue(callId, out WhatsAppWebRtcSession session))
            {
                CallRemoved?.Invoke(callId, session.PbxAccountIndex);
            }
            // Raised even when the session is already gone, so listeners learn of the end in any
            // case.
            CallTerminatedByAgent?.Invoke(callId);
            CleanupSession(callId);
        }

        #endregion

        #region Cleanup

        /// <summary>
        /// TryRemove ensures only the first caller detaches and disposes; later calls for the same
        /// ID do nothing.
        /// </summary>
        private void CleanupSession(string whatsAppCallId)
        {
            if (_sessions.TryRemove(whatsAppCallId, out WhatsAppWebRtcSession session))
            {
                session.SdpAnswerReady -= OnSessionSdpAnswerReady;
                session.IceCandidateReady -= OnSessionIceCandidateReady;
                session.CallEstablished -= OnSessionCallEstablished;
                session.CallEnded -= OnSessionCallEnded;
                session.Dispose();
                _logger.Debug("Incoming WhatsApp call from {Number} ended (call {CallId}).", session.FromNumber, whatsAppCallId);
            }
        }

        private void CleanupOutboundSession(string toNumber)
        {
            if (_outboundSessions.TryRemove(toNumber, out WhatsAppOutboundSession session))
            {
                string callId = session.WhatsAppCallId;
                // If the session's own ID is missing or lacks the "wacid" prefix, the ID tracked
                // from RequestCall is used instead.
                if (string.IsNullOrEmpty(callId) == true || callId.StartsWith("wacid") == false)
                {
                    if (_activeCallIds.TryGetValue(toNumber, out string trackedCallId))
                    {
                        callId = trackedCallId;
                    }
                }
                // The tracked ID is removed in every case, so a later call to the same number
                // starts without it.
                _activeCallIds.TryRemove(toNumber, out _);

                // Only IDs with the "wacid" prefix are ended through the API; disposal then waits
                // for that call and runs in finally, whether it succeeds or not.
                if (string.IsNullOrEmpty(callId) == false && callId.StartsWith("wacid") == true)
                {
                    _ = Task.Run(async () =>
                    {
                        try
                        {
                            await EnsureApiKey();
                            await _api.TerminateCall(callId, toNumber);
                        }
                        catch (Exception ex)
                        {
                            _logger.Debug(ex, "Failed to terminate WhatsApp call {CallId} to {Number}.", callId, toNumber);
                        }
                        finally
                        {
                            session.Dispose();
                        }
                    });
                }
                else
                {
                    session.Dispose();
                }
                _logger.Debug("Outgoing WhatsApp call to {Number} cleaned up (call {CallId}).", toNumber, callId);
                // Raised with the resolved ID, which may be empty or null when no ID was ever
                // assigned.
                CallTerminatedByAgent?.Invoke(callId);
            }
        }

        #endregion

        /// <summary>
        /// Does nothing when a key is already set or no resolver exists; an empty resolved key only
        /// logs a warning, and the API call that follows is still made.
        /// </summary>
        private async Task EnsureApiKey()
        {
            if (_api.HasApiKey == true || _apiKeyResolver == null)
            {
                return;
            }
            string resolvedApiKey = await _apiKeyResolver();
            if (string.IsNullOrEmpty(resolvedApiKey) == true)
            {
                _logger.Warning("No WhatsApp API key configured for {Device} studio {Studio}.", _deviceName, _studio);
                return;
            }
            _api.SetApiKey(resolvedApiKey);
            _logger.Debug("WhatsApp API key for {Device} studio {Studio} loaded from configuration.", _deviceName, _studio);
        }

        /// <summary>
        /// Builds each client from the current settings, including STUN, TURN, RTP ports and the
        /// video receive bitrate cap.
        /// </summary>
        private IWebRtcClient CreateWebRtcClient()
        {
            var builder = new WebRtcClientBuilder();
            return builder
                .AddStunServer(_webRtcSettings.StunServer)
                .AddTurnServer(_webRtcSettings.TurnServers)
                .AddRtpPortSettings(_webRtcSettings.RtpPortSettings)
                .SetMaxReceiveVideoBitrateInKbits(_webRtcSettings.MaxVideoReceiveBitrateInKbits)
                .Build();
        }

        private static string NormalizeNumber(string number)
        {
            // Removes all leading '+' characters, then surrounding whitespace, and turns null into
            // an empty string. Example: "+4930 " gives "4930".
            return number?.TrimStart('+').Trim() ?? "";
        }

        /// <summary>
        /// Sets the Phone Number ID if one is given.
        /// </summary>
        public void SetPhoneNumberId(string phoneNumberId)
        {
            // Null or empty input is ignored, so the current value stays.
            if (!string.IsNullOrEmpty(phoneNumberId))
            {
                _phoneNumberId = phoneNumberId;
            }
        }
    }
}
