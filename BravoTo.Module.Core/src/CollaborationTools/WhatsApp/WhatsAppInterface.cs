/*
 * Bridges WhatsApp calls to PBX lines by keeping one WhatsAppConnectionManager per device and
 * studio pair, keyed "device:studio" in a concurrent dictionary. Managers come into being either
 * when a WhatsApp-enabled PBX client registers or lazily on the first call or API key for a pair.
 * Each manager's events are re-raised here, and the call-added, connection and removal events gain
 * the device and studio they came from. Live operations find their manager by exact key, by
 * scanning every manager for an outbound session, or by scanning all studios of a device through
 * the "device:" prefix. Options, WebRTC settings and the key resolver are held here and pushed
 * into new and existing managers.
 */
using BravoTo.Module.PelvoNia.Models;
using BravoTo.Module.GarvidexTHPbx.Client;
using BravoTo.Module.Common.Models;
using BravoTo.Module.Core.Models;
using BravoTo.Module.Core.Models.EventArgs;
using BravoTo.Module.Core.Pbx;
using Serilog;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace BravoTo.Module.Core.CollaborationTools.WhatsApp
{
    public class WhatsAppInterface : IDisposable
    {
        public event Action<CollaborationServerCallUpdatedEventArgs> CallAdded;
        public event Action<CollaborationServerCallUpdatedEventArgs> CallConnectionEstablished;
        public event Action<CollaborationServerCallRemovedEventArgs> CallRemoved;
        public event Action<string> CallTerminatedByAgent;
        public event Action<string, string> SdpAnswerReady;
        public event Action<string> CallEstablished;
        public event Action<string, int, string, int, LineAudioStatus> CallStateChanged;
        public event Action<string, int /*studio*/> Initialized;

        private readonly IPbxClientsHandler _pbx;
        private readonly ILogger _logger;
        private WebRtcSettings _webRtcSettings;
        private WhatsAppApiOptions _apiOptions = new WhatsAppApiOptions();
        private Func<string, int, Task<string>> _apiKeyResolver;

        /// <summary>One connection manager per (device, studio)</summary>
        private readonly ConcurrentDictionary<string, WhatsAppConnectionManager> _connectionManagers = new();
        private readonly SemaphoreSlim _connectionManagersSemaphore = new(1, 1);

        public WhatsAppInterface(IPbxClientsHandler pbx, WebRtcSettings webRtcSettings, ILogger logger)
        {
            _pbx = pbx;
            _webRtcSettings = webRtcSettings;
            _logger = logger;
            // Subscribing before the walk over existing clients means no registration is missed in
            // between; a client seen by both paths maps to the same key and so reuses one manager.
            _pbx.ClientRegistered += OnPbxClientRegistered;
            AddRegisteredPbxClients();
        }

        private void AddRegisteredPbxClients()
        {
            foreach (var client in _pbx.GetClients())
                OnPbxClientRegistered(client);
        }

        public void Dispose()
        {
            _pbx.ClientRegistered -= OnPbxClientRegistered;
            // Only the handlers attached by method group are detached in DisposeManager; the
            // semaphore is disposed last, after the dictionary is emptied.
            foreach (var mgr in _connectionManagers.Values)
                DisposeManager(mgr);
            _connectionManagers.Clear();
            _connectionManagersSemaphore.Dispose();
        }

        public void SetWebRtcSettings(WebRtcSettings settings)
        {
            _webRtcSettings = settings;
            foreach (var mgr in _connectionManagers.Values)
                mgr.SetWebRtcSettings(settings);
        }

        public void SetApiOptions(WhatsAppApiOptions options)
        {
            // A null argument keeps the current options, yet they are still pushed to every
            // manager.
            if (options != null)
                _apiOptions = options;
            foreach (var mgr in _connectionManagers.Values)
                mgr.SetApiOptions(_apiOptions);
        }

        /// <summary>
        /// Sets the resolver for the per-studio API key; only the first resolver set is kept.
        /// </summary>
        public void SetApiKeyResolver(Func<string, int, Task<string>> resolver)
        {
            // A null argument leaves the field empty, so a later non-null resolver can still be
            // stored.
            if (_apiKeyResolver == null)
                _apiKeyResolver = resolver;
        }

        /// <summary>
        /// Always returns true. For a new manager the key goes both to its constructor and to
        /// SetApiKey.
        /// </summary>
        public bool SetApiKeyForDevice(string deviceName, int studio, string apiKey)
        {
            var mgr = GetOrCreateManager(deviceName, studio, apiKey);
            mgr.SetApiKey(apiKey);
            return true;
        }

        /// <summary>
        /// For example, device "Desk1" with studio 2 gives "Desk1:2"; the prefix scans below rely
        /// on this form.
        /// </summary>
        private static string ManagerKey(string deviceName, int studio) => $"{deviceName}:{studio}";

        private WhatsAppConnectionManager GetOrCreateManager(string deviceName, int studio, string apiKey)
        {
            var key = ManagerKey(deviceName, studio);
            // Lock-free lookup first; the semaphore is taken only when the key is absent.
            if (_connectionManagers.TryGetValue(key, out var existing))
                return existing;

            _connectionManagersSemaphore.Wait();
            try
            {
                // Second check inside the semaphore, so two threads racing on a new key create
                // only one manager and Initialized fires once per key.
                if (_connectionManagers.TryGetValue(key, out existing))
                    return existing;

                // The resolver lambda reads _apiKeyResolver when it runs, not now, so a resolver
                // set after the manager exists is still used; with none set it yields an empty
                // string.
                var mgr = new WhatsAppConnectionManager(
                    studio,
                    deviceName,
                    _pbx,
                    _webRtcSettings,
                    _logger,
                    apiKey,
                    _apiOptions,
                    apiKeyResolver: () => _apiKeyResolver?.Invoke(deviceName, studio) ?? Task.FromResult(""));

                // Handlers are attached before the manager is stored, so no event from a visible
                // manager is lost.
                mgr.SdpAnswerReady += OnManagerSdpAnswerReady;
                mgr.CallEstablished += OnManagerCallEstablished;
                mgr.CallTerminatedByAgent += OnManagerCallTerminatedByAgent;
                mgr.CallStateChanged += OnManagerCallStateChanged;

                // These lambdas capture deviceName and studio so the re-raised event args can say
                // which pair the call belongs to.
                mgr.CallAdded += (callId, acc) => OnManagerCallAdded(callId, acc, deviceName, studio);
                mgr.CallConnectionEstablished += (callId, acc) => OnManagerCallConnectionEstablished(callId, acc, deviceName, studio);
                mgr.CallRemoved += (callId, acc) => OnManagerCallRemoved(callId, acc, deviceName, studio);

                _connectionManagers[key] = mgr;
                Initialized?.Invoke(deviceName, studio);
                return mgr;
            }
            finally
            {
                _connectionManagersSemaphore.Release();
            }
        }

        private void DisposeManager(WhatsAppConnectionManager mgr)
        {
            mgr.SdpAnswerReady -= OnManagerSdpAnswerReady;
            mgr.CallEstablished -= OnManagerCallEstablished;
            mgr.CallTerminatedByAgent -= OnManagerCallTerminatedByAgent;
            mgr.CallStateChanged -= OnManagerCallStateChanged;
            mgr.Dispose();
        }

        #region Live

        public async Task<bool> HandleIncomingCall(string whatsAppCallId, string fromNumber, string fromName,
            string deviceName, int studio, string sdpOffer, string apiKey = "")
        {
            var mgr = GetOrCreateManager(deviceName, studio, apiKey);
            // An empty apiKey leaves the manager's existing key in place.
            if (!string.IsNullOrEmpty(apiKey))
                mgr.SetApiKey(apiKey);
            return await mgr.HandleIncomingCall(whatsAppCallId, fromNumber, fromName, sdpOffer);
        }

        public void TerminateCall(string whatsAppCallId)
        {
            // Broadcast to every manager, since the call id alone does not say which manager holds
            // the call.
            foreach (var mgr in _connectionManagers.Values)
                mgr.TerminateCall(whatsAppCallId);
        }

        /// <summary>routes an SDP answer to the manager holding the outgoing session for that number</summary>
        public void SetOutboundAnswer(string toNumber, string whatsAppCallId, string sdpAnswer)
        {
            _logger.Debug("WhatsApp outgoing answer received for {Number} (call {CallId}).", toNumber, whatsAppCallId);
            // Dictionary enumeration order is not defined, so if several managers hold a session
            // for the number, which one gets the answer is not fixed; only that one is called.
            foreach (var mgr in _connectionManagers.Values)
            {
                if (mgr.HasOutboundSession(toNumber))
                {
                    mgr.SetOutboundAnswer(toNumber, whatsAppCallId, sdpAnswer);
                    return;
                }
            }
            _logger.Debug("No outgoing WhatsApp call to {Number} found.", toNumber);
        }

        /// <summary>the callee accepted the outgoing call - forwarded to the manager that placed it</summary>
        public void NotifyOutboundAccepted(string toNumber, string callId)
        {
            _logger.Debug("WhatsApp outgoing call to {Number} accepted (call {CallId}).", toNumber, callId);
            foreach (var mgr in _connectionManagers.Values)
            {
                // Unlike SetOutboundAnswer, the match needs both number and call id.
                if (mgr.OwnsOutboundCall(toNumber, callId))
                {
                    mgr.NotifyOutboundAccepted(toNumber, callId);
                    return;
                }
            }
            _logger.Debug("Accepted WhatsApp call {CallId} to {Number} was not placed by this server - ignored.", callId, toNumber);
        }

        public bool HasOutboundSession(string toNumber) =>
            _connectionManagers.Values.Any(m => m.HasOutboundSession(toNumber));

        #endregion

        #region Info

        /// <summary>Checks if a WhatsApp call is active on the specified PBX account.</summary>
        public bool IsCallActive(string deviceName, int accountIndex)
        {
            // The prefix covers every studio of the device, so a call on this account index in any
            // studio counts.
            var prefix = deviceName + ":";
            return _connectionManagers
                .Where(kvp => kvp.Key.StartsWith(prefix))
                .SelectMany(kvp => kvp.Value.GetActiveCallInfos())
                .Any(c => c.AccountIndex == accountIndex);
        }

        /// <summary>
        /// Ends a WhatsApp call on the specified PBX account.
        /// Raises CallTerminatedByAgent for an ended outgoing call.
        /// </summary>
        public bool EndCall(string deviceName, int accountIndex)
        {
            var prefix = deviceName + ":";
            var ended = false;

            foreach (var kvp in _connectionManagers)
            {
                if (kvp.Key.StartsWith(prefix))
                {
                    var mgr = kvp.Value;
                    // The outbound id is read before the line is terminated; an empty value stands
                    // for a line with no outbound call.
                    var outboundCallId = mgr.GetOutboundCallIdByLine(accountIndex) ?? "";

                    // The loop keeps going after a success, so managers for other studios of the
                    // same device may also end a call on this index; the event is raised only for
                    // ended lines that had an outbound id.
                    if (mgr.TerminateCallByLine(accountIndex))
                    {
                        ended = true;
                        if (!string.IsNullOrEmpty(outboundCallId))
                            CallTerminatedByAgent?.Invoke(outboundCallId);
                    }
                }
            }

            return ended;
        }

        /// <summary>Returns active WhatsApp calls across all managers.</summary>
        public IEnumerable<CollaborationServerCallInfo> GetCalls() =>
            _connectionManagers.Values.SelectMany(m => m.GetActiveCallInfos()).ToList();

        /// <summary>Returns active WhatsApp calls for a specific device.</summary>
        public IEnumerable<CollaborationServerCallInfo> GetCalls(string deviceName)
        {
            var prefix = deviceName + ":";
            return _connectionManagers
                .Where(kvp => kvp.Key.StartsWith(prefix))
                .SelectMany(kvp => kvp.Value.GetActiveCallInfos())
                .ToList();
        }

        /// <summary>Returns active WhatsApp calls for a specific device and studio.</summary>
        public IEnumerable<CollaborationServerCallInfo> GetCalls(string deviceName, int studio)
        {
            // Exact key lookup; a missing pair returns an empty list rather than null.
            if (_connectionManagers.TryGetValue(ManagerKey(deviceName, studio), out var mgr))
                return mgr.GetActiveCallInfos().ToList();
            return new List<CollaborationServerCallInfo>();
        }

        /// <summary>
        /// These account queries are lazy: the PBX client list is read each time the result is
        /// enumerated.
        /// </summary>
        public IEnumerable<AccountInfo> GetAccounts() =>
            _pbx.GetClients().Where(c => c.EnableWhatsApp).Select(ParseAccountInfo);

        /// <summary>
        /// string.Equals(string) compares ordinally, so device names must match in case.
        /// </summary>
        public IEnumerable<AccountInfo> GetAccounts(string deviceName) =>
            _pbx.GetClients().Where(c => c.DeviceName.Equals(deviceName) && c.EnableWhatsApp).Select(ParseAccountInfo);

        public IEnumerable<AccountInfo> GetAccounts(string deviceName, int studio) =>
            _pbx.GetClients().Where(c => c.DeviceName.Equals(deviceName) && c.AllStudios.Contains(studio) && c.EnableWhatsApp).Select(ParseAccountInfo);

        /// <summary>Returns audio statistics from the connection manager that owns the specified PBX account.</summary>
        public WebRtcAudioStatistics GetAudioStatistics(string deviceName, int accountIndex)
        {
            var prefix = deviceName + ":";
            foreach (var kvp in _connectionManagers)
            {
                if (kvp.Key.StartsWith(prefix))
                {
                    var mgr = kvp.Value;
                    // The first manager of the device that reports statistics for this account
                    // wins; null when none does.
                    if (mgr.GetAudioStatistics(accountIndex) is { } stats)
                        return stats;
                }
            }
            return null;
        }

        /// <summary>Returns aggregated media statistics across all active connection managers.</summary>
        public MediaStatistics GetMediaStatistics()
        {
            var stats = new MediaStatistics
            {
                AudioStatistics = new CommonMediaStatistics(),
                VideoStatistics = new CommonMediaStatistics()
            };

            // Only audio counters are summed; the video statistics stay as constructed. Bit rates
            // add up across managers, e.g. 32000 and 64000 give 96000.
            foreach (var mgr in _connectionManagers.Values)
            {
                var mgrStats = mgr.GetMediaStatistics();
                stats.AudioStatistics.PacketsReceived += mgrStats.AudioStatistics.PacketsReceived;
                stats.AudioStatistics.PacketsSent += mgrStats.AudioStatistics.PacketsSent;
                stats.AudioStatistics.InboundBitRatePerSecond += mgrStats.AudioStatistics.InboundBitRatePerSecond;
                stats.AudioStatistics.OutboundBitRatePerSecond += mgrStats.AudioStatistics.OutboundBitRatePerSecond;
            }

            return stats;
        }

        #endregion

        #region Misc

        public Task Reset()
        {
            // Recreates managers only for WhatsApp-enabled registered clients at their default
            // studio; keys given through SetApiKeyForDevice are lost unless the resolver supplies
            // them again.
            Terminate();
            AddRegisteredPbxClients();
            return Task.CompletedTask;
        }

        public Task Terminate()
        {
            // The PBX subscription stays in place, so clients registering afterwards still get
            // managers.
            foreach (var mgr in _connectionManagers.Values)
                DisposeManager(mgr);
            _connectionManagers.Clear();
            return Task.CompletedTask;
        }

        #endregion

        #region Private

        private static AccountInfo ParseAccountInfo(IPbxClient pbxClient)
        {
            return new AccountInfo
            {
                AccountIndex = pbxClient.AccountIndex,
                DeviceName = pbxClient.DeviceName,
                Studios = pbxClient.AllStudios
            };
        }

        /// <summary>
        /// Runs both for live registrations and for the client walk in the constructor and Reset.
        /// </summary>
        private void OnPbxClientRegistered(IPbxClient client)
        {
            if (!client.EnableWhatsApp)
                return;

            // The default studio is the only one set up here; managers for other studios come from
            // HandleIncomingCall or SetApiKeyForDevice.
            var mgr = GetOrCreateManager(client.DeviceName, client.DefaultStudio, "");
            _logger.Debug("WhatsApp connection manager ready for line {AccountIndex} of {Device} studio {Studio}.", client.AccountIndex, client.DeviceName, client.DefaultStudio);

            // Without a resolver the manager keeps its empty key until one is supplied by a call
            // or SetApiKeyForDevice.
            if (_apiKeyResolver == null)
                return;

            // Resolve the API key in the background.
            _ = Task.Run(async () =>
            {
                var key = await _apiKeyResolver(client.DeviceName, client.DefaultStudio);
                if (string.IsNullOrEmpty(key))
                {
                    _logger.Warning("No WhatsApp API key configured for {Device} studio {Studio}.", client.DeviceName, client.DefaultStudio);
                }
                else if (mgr.SetApiKey(key))
                {
                    _logger.Debug("WhatsApp API key configured for {Device}.", client.DeviceName);
                }
            });
        }

        /// <summary>
        /// These forwarders keep the manager's arguments as they are; they are detached again in
        /// DisposeManager.
        /// </summary>
        private void OnManagerSdpAnswerReady(string callId, string sdp) => SdpAnswerReady?.Invoke(callId, sdp);

        private void OnManagerCallEstablished(string callId) => CallEstablished?.Invoke(callId);

        private void OnManagerCallTerminatedByAgent(string whatsAppCallId) => CallTerminatedByAgent?.Invoke(whatsAppCallId);

        private void OnManagerCallStateChanged(string callId, int accountIndex, string deviceName, int studio, LineAudioStatus onAirState)
        {
            CallStateChanged?.Invoke(callId, accountIndex, deviceName, studio, onAirState);
        }

        private void OnManagerCallAdded(string callId, int accountIndex, string deviceName, int studio)
        {
            // The call id is not carried in the args; listeners get only device, account index and
            // studio.
            CallAdded?.Invoke(new CollaborationServerCallUpdatedEventArgs
            {
                HybridDeviceName = deviceName,
                PbxAccountIndex = accountIndex,
                Studio = studio
            });
        }

        private void OnManagerCallConnectionEstablished(string callId, int accountIndex, string deviceName, int studio)
        {
            CallConnectionEstablished?.Invoke(new CollaborationServerCallUpdatedEventArgs
            {
                HybridDeviceName = deviceName,
                PbxAccountIndex = accountIndex,
                Studio = studio
            });
        }

        private void OnManagerCallRemoved(string callId, int accountIndex, string deviceName, int studio)
        {
            // The reason is always Normal, whatever ended the call in the manager.
            CallRemoved?.Invoke(new CollaborationServerCallRemovedEventArgs
            {
                HybridDeviceName = deviceName,
                PbxAccountIndex = accountIndex,
                Studio = studio,
                Reason = CallEndedReason.Normal
            });
        }

        #endregion
    }
}
