/*
 * Keeps every browser connected to the SignalR notification hub up to date with the collaboration
 * server's state, in two ways. A one-second repeating timer polls PBX, Teams and WebRTC data
 * rates, the current calls, per-call statistics and NDI receiver metrics, and broadcasts them.
 * Event handlers attached in the constructor forward each change from the collaboration tools,
 * hybrid devices and hybrid clients as a named hub message. The class keeps no state of its own
 * beyond the timer, and Dispose must detach exactly the handlers the constructor attached. Timer
 * ticks run on thread-pool threads, so they can run at the same time as the event handlers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.SignalR;
using Serilog;
using BravoTo.Module.Core.App;
using BravoTo.Module.Core.CollaborationTools;
using BravoTo.Module.Core.Models;
using BravoTo.Module.Core.Pbx;
using BravoTo.WebHost.Hubs;
using BravoTo.WebHost.Models;
using BravoTo.WebHost.Services.HybridClientsStatusInfo;
using BravoTo.WebHost.Services.StatusInfo;
using System.Timers;
using BravoTo.Module.Core.Ndi.Receiver;

namespace BravoTo.WebHost.Services
{
    /// <summary>
    /// The hub message names used below, such as "DataRateUpdate", are the contract with the web UI
    /// scripts; renaming one silently stops the matching client listener from firing.
    /// </summary>
    public class WebUiClientsUpdater : IDisposable
    {
        private readonly CollaborationServer _collaborationServer;
        private readonly ICollaborationServerHybridDeviceStatusInfo _collaborationServerHybridDeviceStatusInfo;
        /// <summary>
        /// Gives the SignalR connection ids that asked for statistics of a call, keyed by hybrid
        /// device name and account index, so per-call stats go only to those connections.
        /// </summary>
        private readonly CallStatisticsClientObserver _callStatisticsClientObserver;
        private readonly IHybridClientsStatusInfo _hybridClientsStatusInfo;
        private readonly IHubContext<NotificationHub> _hub;
        /// <summary>
        /// Created and started in the constructor and owned by this instance; Dispose stops and
        /// releases it.
        /// </summary>
        private readonly System.Timers.Timer _dataRateTimer;

        /// <summary>
        /// Everything is wired up here, so the timer starts ticking and events start flowing as
        /// soon as the instance exists.
        /// </summary>
        public WebUiClientsUpdater(
            CollaborationServer collaborationServer,
            ICollaborationServerHybridDeviceStatusInfo collaborationServerHybridDeviceStatusInfo,
            CallStatisticsClientObserver callStatisticsClientObserver,
            IHybridClientsStatusInfo hybridClientsStatusInfo,
            IHubContext<NotificationHub> hub)
        {
            _collaborationServer = collaborationServer;
            _collaborationServerHybridDeviceStatusInfo = collaborationServerHybridDeviceStatusInfo;
            _callStatisticsClientObserver = callStatisticsClientObserver;
            _hybridClientsStatusInfo = hybridClientsStatusInfo;
            _hub = hub;

            // TimeSpan.FromSeconds(1).TotalMilliseconds gives an interval of 1000 ms.
            _dataRateTimer = new System.Timers.Timer(TimeSpan.FromSeconds(1).TotalMilliseconds);
            // With AutoReset true, Elapsed keeps firing every 1000 ms until Stop, and a new tick
            // does not wait for the previous one, so a tick that runs longer than a second
            // overlaps the next.
            _dataRateTimer.AutoReset = true;
            _dataRateTimer.Elapsed += OnDataRateTimerElapsed;
            _dataRateTimer.Start();

            // Every handler added here has a matching removal in Dispose; keep the two lists in
            // step when adding an event.
            _collaborationServer.PbxConnectionStatusChanged += OnPbxConnectionStateChanged;
            _collaborationServer.CollaborationTools.CollaborationToolAdded += OnCollaborationToolAdded;
            _collaborationServer.CollaborationTools.CollaborationToolRemoved += OnCollaborationToolRemoved;
            _collaborationServer.CollaborationTools.TeamsConnectStateUpdated += OnTeamsConnectStateUpdated;
            _collaborationServer.CollaborationTools.TeamsBotRegistrationUpdated += OnTeamsBotRegistrationUpdated;
            _collaborationServer.CollaborationTools.TeamsBotRegistrationRemoved += OnTeamsBotRegistrationRemoved;
            _collaborationServer.CollaborationTools.WebRtcConnectStateUpdated += OnWebRtcConnectStateUpdated;

            _collaborationServerHybridDeviceStatusInfo.HybridDeviceUpdated += OnHybridDeviceUpdated;
            _collaborationServerHybridDeviceStatusInfo.HybridDeviceRemoved += OnHybridDeviceRemoved;
            _collaborationServerHybridDeviceStatusInfo.HybridStudioUpdated += OnHybridStudioUpdated;
            _collaborationServerHybridDeviceStatusInfo.HybridAccountUpdated += OnHybridAccountUpdated;
            _collaborationServerHybridDeviceStatusInfo.HybridAccountRemoved += OnHybridAccountRemoved;

            _hybridClientsStatusInfo.ClientConnected += OnHybridClientConnected;
            _hybridClientsStatusInfo.ClientUpdated += OnHybridClientUpdated;
            _hybridClientsStatusInfo.ClientDisconnected += OnHybridClientDisconnected;
            _hybridClientsStatusInfo.ClientConnectionStats += OnHybridClientConnectionStats;
        }

        /// <summary>
        /// The timer is shut down first so that no new tick starts while the event handlers are
        /// being removed; a tick that is already running may still finish.
        /// </summary>
        public void Dispose()
        {
            _dataRateTimer.Elapsed -= OnDataRateTimerElapsed;
            _dataRateTimer.Stop();
            _dataRateTimer.Close();
            _dataRateTimer.Dispose();

            // CollaborationTools events
            _collaborationServer.PbxConnectionStatusChanged -= OnPbxConnectionStateChanged;
            _collaborationServer.CollaborationTools.CollaborationToolAdded -= OnCollaborationToolAdded;
            _collaborationServer.CollaborationTools.CollaborationToolRemoved -= OnCollaborationToolRemoved;
            _collaborationServer.CollaborationTools.TeamsConnectStateUpdated -= OnTeamsConnectStateUpdated;
            _collaborationServer.CollaborationTools.TeamsBotRegistrationUpdated -= OnTeamsBotRegistrationUpdated;
            _collaborationServer.CollaborationTools.TeamsBotRegistrationRemoved -= OnTeamsBotRegistrationRemoved;
            _collaborationServer.CollaborationTools.WebRtcConnectStateUpdated -= OnWebRtcConnectStateUpdated;

            // HybridDevices
            _collaborationServerHybridDeviceStatusInfo.HybridDeviceUpdated -= OnHybridDeviceUpdated;
            _collaborationServerHybridDeviceStatusInfo.HybridDeviceRemoved -= OnHybridDeviceRemoved;
            _collaborationServerHybridDeviceStatusInfo.HybridStudioUpdated -= OnHybridStudioUpdated;
            _collaborationServerHybridDeviceStatusInfo.HybridAccountUpdated -= OnHybridAccountUpdated;
            _collaborationServerHybridDeviceStatusInfo.HybridAccountRemoved -= OnHybridAccountRemoved;

            // HybridClients
            _hybridClientsStatusInfo.ClientConnected -= OnHybridClientConnected;
            _hybridClientsStatusInfo.ClientUpdated -= OnHybridClientUpdated;
            _hybridClientsStatusInfo.ClientDisconnected -= OnHybridClientDisconnected;
            _hybridClientsStatusInfo.ClientConnectionStats -= OnHybridClientConnectionStats;
        }

        /// <summary>
        /// Each tick sends up to four kinds of message in a fixed order: data rates, the call list,
        /// per-call statistics for subscribed connections, then NDI metrics. Each SendAsync task is
        /// started and not awaited, so the tick returns before delivery completes.
        /// </summary>
        private void OnDataRateTimerElapsed(object sender, ElapsedEventArgs e)
        {
            // Only the PBX rates always come from the server; the other rates depend on which
            // tools exist.
            _collaborationServer.GetPbxAudioDataRates(out long pbxAudioSendRate, out long pbxAudioReceiveRate);

            // The Teams and WebRTC rates start at 0, so a tool that is not present is reported as
            // 0 rather than left out.
            var dataRatesUpdate = new DataRatesUpdate()
            {
                PbxAudioSendRate = pbxAudioSendRate,
                PbxAudioReceiveRate = pbxAudioReceiveRate,
                TeamsAudioReceiveRate = 0,
                TeamsVideoReceiveRate = 0,
                WebRtcAudioReceiveRate = 0,
                WebRtcVideoReceiveRate = 0,
            };

            // Get Teams data rates
            if (_collaborationServer.CollaborationTools.TryGetCollaborationTool<ICollaborationTool>(CollaborationToolType.Teams, out var teamsTool))
            {
                // Only the inbound bit rates are taken for the Teams and browser tools; no send
                // rates are reported for them.
                var mediaStatistics = teamsTool.GetMediaStatistics();
                dataRatesUpdate.TeamsAudioReceiveRate = mediaStatistics.AudioStatistics.InboundBitRatePerSecond;
                dataRatesUpdate.TeamsVideoReceiveRate = mediaStatistics.VideoStatistics.InboundBitRatePerSecond;
            }

            // Get Browser data rates
            if (_collaborationServer.CollaborationTools.TryGetCollaborationTool<ICollaborationTool>(CollaborationToolType.WebRtcBrowserConnection, out var webRtcTool))
            {
                var mediaStatistics = webRtcTool.GetMediaStatistics();
                dataRatesUpdate.WebRtcAudioReceiveRate = mediaStatistics.AudioStatistics.InboundBitRatePerSecond;
                dataRatesUpdate.WebRtcVideoReceiveRate = mediaStatistics.VideoStatistics.InboundBitRatePerSecond;
            }
            // The message carries all six rates in one object, one per second.
            _hub?.Clients?.All.SendAsync("DataRateUpdate", dataRatesUpdate);

            // Call Infos
            IEnumerable<CollaborationServerCallInfo> callInfos = _collaborationServer.CollaborationTools.GetCalls();
            _hub?.Clients?.All.SendAsync("CallInfosUpdate", callInfos);

            // Each call is checked for subscribers. For example, with three calls where only one
            // has two subscribers, this sends a single CallStatsUpdate to those two connections.
            var calls = _collaborationServer.CollaborationTools.GetCalls();
            foreach (var call in calls)
            {
                // The list is built once so that the same connection ids are used for the count
                // check and for the send; Clients() takes a read-only list of connection ids.
                var subscribingClients = _callStatisticsClientObserver.GetSubscribers(
                        call.HybridDeviceName, call.AccountIndex).ToList().AsReadOnly();

                // Audio and video statistics are fetched only for calls someone is watching, which
                // keeps unwatched calls free of that work each second.
                if (subscribingClients.Count > 0)
                {
                    var audioStatistics = _collaborationServer.CollaborationTools.GetAudioStatisticsOfCall(call.HybridDeviceName, call.AccountIndex);
                    var videoStatistics = _collaborationServer.CollaborationTools.GetVideoStatisticsOfCall(call.HybridDeviceName, call.AccountIndex);
                    // The client handler receives four arguments in this order: device name,
                    // account index, audio statistics, video statistics.
                    _hub.Clients.Clients(subscribingClients).SendAsync("CallStatsUpdate", call.HybridDeviceName, call.AccountIndex, audioStatistics, videoStatistics);
                }
            }

            // NDI receiver video metrics
            var ndiMetrics = _collaborationServer.CollaborationTools.GetNdiVideoReceiverMetrics();
            // NDI receiver metrics are broadcast to every client on each tick.
            _hub?.Clients?.All.SendAsync("NdiReceiverMetricsUpdate", ndiMetrics);
        }

        /// <summary>
        /// Current PBX settings are read at event time, so clients receive the IP and port together
        /// with the new connection flag.
        /// </summary>
        private void OnPbxConnectionStateChanged(bool isConnected)
        {
            var pbxSettings = _collaborationServer.GetPbxSettings();
            _hub?.Clients?.All.SendAsync("PbxSettingsUpdated", isConnected, pbxSettings.Ip, pbxSettings.Port);
        }

        private void OnCollaborationToolAdded(CollaborationToolType type)
        {
            _hub?.Clients?.All.SendAsync("CollaborationToolAdded", type);
        }

        private void OnCollaborationToolRemoved(CollaborationToolType type)
        {
            _hub?.Clients?.All.SendAsync("CollaborationToolRemoved", type);
        }

        private void OnTeamsConnectStateUpdated(MsTeamsConnectState connectState)
        {
            // The connectState argument is not forwarded; the full Teams config info is sent
            // instead, and nothing is sent if no Teams tool is present.
            if (_collaborationServer.CollaborationTools.TryGetMicrosoftTeams(out var teams))
            {
                _hub?.Clients?.All.SendAsync("MsTeamsConnectStateUpdated", teams.GetConfigInfo());
            }
        }

        private void OnTeamsBotRegistrationUpdated(Guid registrationId)
        {
            // The registration details are looked up by id at event time, so clients get the
            // current info rather than just the id.
            if (_collaborationServer.CollaborationTools.TryGetMicrosoftTeams(out var teams))
            {
                var registrationInfo = teams.GetBotRegistrationInfo(registrationId);
                _hub?.Clients?.All.SendAsync("TeamsBotRegistrationUpdated", registrationInfo);
            }
        }

        private void OnTeamsBotRegistrationRemoved(Guid registrationId)
        {
            // Only the id is sent, with no lookup against the Teams tool.
            _hub?.Clients?.All.SendAsync("TeamsBotRegistrationRemoved", registrationId);
        }

        private void OnWebRtcConnectStateUpdated(WebRtcConnectState connectState)
        {
            // Mirrors the Teams handler: the state argument is ignored and the WebRTC config info
            // is sent only when that tool exists.
            if (_collaborationServer.CollaborationTools.TryGetWebRtc(out var webrtc))
            {
                _hub?.Clients?.All.SendAsync("WebRtcConnectStateUpdated", webrtc.GetConfigInfo());
            }
        }

        private void OnHybridDeviceUpdated(HybridDeviceInfo deviceInfo)
        {
            // The hybrid device, studio and account handlers forward their payload unchanged to
            // all clients.
            _hub?.Clients?.All.SendAsync("HybridDeviceUpdated", deviceInfo);
        }

        private void OnHybridDeviceRemoved(string deviceName)
        {
            _hub?.Clients?.All.SendAsync("HybridDeviceRemoved", deviceName);
        }

        private void OnHybridStudioUpdated(HybridDeviceStudioInfo studioInfo)
        {
            _hub?.Clients?.All.SendAsync("HybridStudioUpdated", studioInfo);
        }

        private void OnHybridAccountUpdated(HybridDeviceAccountInfo accountInfo)
        {
            _hub?.Clients?.All.SendAsync("HybridAccountUpdated", accountInfo);
        }

        private void OnHybridAccountRemoved(string deviceName, int accountIndex)
        {
            // An account is identified by the device name plus its index, so removals carry both.
            _hub?.Clients?.All.SendAsync("HybridAccountRemoved", deviceName, accountIndex);
        }

        private void OnHybridClientConnected(HybridClientInfo clientInfo)
        {
            // The hybrid client handlers broadcast to all clients; disconnection carries only the
            // connection id.
            _hub?.Clients?.All.SendAsync("HybridClientConnected", clientInfo);
        }

        private void OnHybridClientUpdated(HybridClientInfo clientInfo)
        {
            _hub?.Clients?.All.SendAsync("HybridClientUpdated", clientInfo);
        }

        private void OnHybridClientDisconnected(string connectionId)
        {
            _hub?.Clients?.All.SendAsync("HybridClientDisconnected", connectionId);
        }

        private void OnHybridClientConnectionStats(IEnumerable<HybridClientConnectionStats> connectionStats)
        {
            // The whole batch of connection statistics is sent as one message rather than one
            // message per client.
            _hub?.Clients?.All.SendAsync("HybridClientConnectionStats", connectionStats);
        }
    }
}
