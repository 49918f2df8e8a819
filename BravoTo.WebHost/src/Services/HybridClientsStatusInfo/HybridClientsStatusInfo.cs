/*
 * Turns the WebRTC manager's client events into events that carry client info, and publishes
 * per-line connection stats once a second. Each added, updated or connection-changed notification
 * looks the client up by connection id and raises its event only if the client is still listed.
 * Removals are forwarded with just the id. A repeating System.Timers.Timer drives the stats
 * collection on a thread-pool thread, so subscribers must not assume any particular thread.
 */
using BravoTo.WebHost.Services.VideoStreaming;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Timers;
using BravoTo.WebHost.Models;

namespace BravoTo.WebHost.Services.HybridClientsStatusInfo
{
    public class HybridClientsStatusInfo : IHybridClientsStatusInfo, IDisposable
    {
        /// <summary>
        /// Source of every client list, lookup and stat. The constructor subscribes to its events
        /// and Dispose detaches them.
        /// </summary>
        private readonly HybridVideoWebRtcManager _hybridWebRtcManager;
        private readonly Timer _statsTimer;

        public event Action<HybridClientInfo> ClientConnected;
        public event Action<HybridClientInfo> ClientUpdated;
        public event Action<string> ClientDisconnected;
        public event Action<IEnumerable<HybridClientConnectionStats>> ClientConnectionStats;

        public HybridClientsStatusInfo(HybridVideoWebRtcManager hybridWebRtcManager)
        {
            _hybridWebRtcManager = hybridWebRtcManager;

            // HybridVideoWebRtcManager related events
            _hybridWebRtcManager.ClientAdded += OnClientAdded;
            _hybridWebRtcManager.ClientUpdated += OnClientUpdated;
            _hybridWebRtcManager.ClientRemoved += OnClientRemoved;
            _hybridWebRtcManager.ClientConnectionEstablished += OnClientConnectionEstablished;
            _hybridWebRtcManager.ClientConnectionEnded += OnClientConnectionEnded;

            // 1000 ms interval. AutoReset is left at its default, so Elapsed repeats until the
            // timer is closed.
            _statsTimer = new Timer(TimeSpan.FromSeconds(1).TotalMilliseconds);
            _statsTimer.Elapsed += OnStatsTimerElapsed;
            _statsTimer.Start();
        }

        #region IDisposable

        public void Dispose()
        {
            _hybridWebRtcManager.ClientAdded -= OnClientAdded;
            _hybridWebRtcManager.ClientUpdated -= OnClientUpdated;
            _hybridWebRtcManager.ClientRemoved -= OnClientRemoved;
            _hybridWebRtcManager.ClientConnectionEstablished -= OnClientConnectionEstablished;
            _hybridWebRtcManager.ClientConnectionEnded -= OnClientConnectionEnded;

            _statsTimer.Elapsed -= OnStatsTimerElapsed;
            _statsTimer.Start();
            _statsTimer.Close();
        }

        #endregion IDisposable

        public IEnumerable<HybridClientInfo> GetClientsInfo()
        {
            return _hybridWebRtcManager.GetClients();
        }

        public HybridClientInfo GetClientInfoById(string connectionId)
        {
            // Empty or null ids return null without touching the manager.
            if (string.IsNullOrEmpty(connectionId)) return null;
            TryGetClientInfoById(connectionId, out var clientInfo);
            return clientInfo;
        }

        public WebRtcNativeSharp.Models.WebRtcStats GetClientConnectionStats(string connectionId, short lineIndex)
        {
            // Negative line indexes and missing ids return the default WebRtcStats value instead
            // of querying the manager.
            if (string.IsNullOrEmpty(connectionId) || lineIndex < 0) return default;
            return _hybridWebRtcManager.GetClientConnectionStats(connectionId, lineIndex);
        }

        #region internal methods

        private bool TryGetClientInfoById(string connectionId, out HybridClientInfo clientInfo)
        {
            // Linear scan of the manager's current client list that takes the first match by
            // ordinal id equality. A null result means the client is not listed.
            clientInfo = _hybridWebRtcManager.GetClients().FirstOrDefault(c => c.ConnectionId == connectionId);
            return clientInfo != null;
        }

        #endregion internal methods

        #region HybridVideoWebRtcManager related methods

        private void OnClientAdded(string connectionId)
        {
            if (TryGetClientInfoById(connectionId, out var clientInfo))
            {
                ClientConnected?.Invoke(clientInfo);
            }
        }

        private void OnClientUpdated(string connectionId)
        {
            if (TryGetClientInfoById(connectionId, out var clientInfo))
            {
                ClientUpdated?.Invoke(clientInfo);
            }
        }

        private void OnClientRemoved(string connectionId)
        {
            // No lookup is done here, so subscribers receive only the id.
            ClientDisconnected?.Invoke(connectionId);
        }

        private void OnClientConnectionEstablished(string connectionId, short lineIndex)
        {
            // Connection changes on a single line are reported as a whole-client update; the line
            // index is not passed on.
            if (TryGetClientInfoById(connectionId, out var clientInfo))
            {
                ClientUpdated?.Invoke(clientInfo);
            }
        }

        private void OnClientConnectionEnded(string connectionId, short lineIndex)
        {
            if (TryGetClientInfoById(connectionId, out var clientInfo))
            {
                ClientUpdated?.Invoke(clientInfo);
            }
        }

        private void OnStatsTimerElapsed(object sender, ElapsedEventArgs e)
        {
            // One entry per registered line that currently has a connection. Clients without such
            // lines add nothing, and an empty list is still raised every tick.
            var clientStats = new List<HybridClientConnectionStats>();
            var clientInfos = GetClientsInfo();

            foreach (var clientInfo in clientInfos)
            {
                var clientConnectionId = clientInfo.ConnectionId;
                var deviceName = clientInfo.DeviceName;
                var registeredLines = clientInfo.RegisteredLines;
                foreach (var lineIndex in registeredLines)
                {
                    if (_hybridWebRtcManager.ClientHasConnectionOnLine(clientInfo.ConnectionId, lineIndex))
                    {
                        var lineNumber = lineIndex + 1;

                        clientStats.Add(new HybridClientConnectionStats
                        {
                            ConnectionId = clientInfo.ConnectionId,
                            LineIndex = lineIndex,
                            IsRxStreamReserved = _hybridWebRtcManager.IsVideoRxStreamReserved(clientConnectionId, deviceName, lineNumber),
                            IsRxStreamBlocked = _hybridWebRtcManager.IsVideoRxStreamBlocked(clientConnectionId, deviceName, lineNumber),
                            Stats = _hybridWebRtcManager.GetClientConnectionStats(clientConnectionId, lineIndex),
                        });
                    }
                }
            }

            ClientConnectionStats?.Invoke(clientStats);
        }

        #endregion HybridVideoWebRtcManager related methods
    }
}
