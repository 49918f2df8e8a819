/*
 * Bridges video between collaboration-tool calls and browser PC clients reached over WebRTC, with
 * SignalR used for signaling. Each SignalR connection id maps to one HybridWebRtcClient that holds
 * a device name, a studio and a set of subscribed line indexes. Call events from the collaboration
 * server create, end or feed the per-line peer connections of every client subscribed to that
 * device and line. Video coming back from a client reaches the collaboration server only while the
 * receive-stream manager allows it, and that manager's reservation events are turned into Blocked,
 * Reserved and Opened messages to the clients. Line indexes are zero-based and account indexes
 * one-based, so account = line + 1 throughout.
 */
using SIPSorcery.Net;

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using BravoTo.Module.Core.App;
using BravoTo.Module.Core.CollaborationTools;
using BravoTo.Module.Core.Models;
using BravoTo.Module.Core.Models.EventArgs;
using BravoTo.Module.HybridClientsCommunication.WebRtc;
using BravoTo.Module.WebRtc.Models;
using BravoTo.WebHost.Hubs;
using BravoTo.WebHost.Models;
using BravoTo.WebHost.Services.Configuator;
using Microsoft.AspNetCore.SignalR;
using WebRtcNativeSharp.Models;

namespace BravoTo.WebHost.Services.VideoStreaming
{
    public class HybridVideoWebRtcManager : IDisposable
    {
        private readonly Serilog.ILogger _logger;
        private readonly CollaborationServer _collaborationServer;
        private readonly ICollaborationServerConfiguration _collaborationServerConfiguration;
        private readonly IHubContext<HybridVideoWebRtcSignalingHub> _hubContext;

        /// <summary>
        /// Keyed by the SignalR connection id, which is also the id used to address that client
        /// through the hub context; a concurrent dictionary because hub calls and
        /// collaboration-tool events can arrive on different threads.
        /// </summary>
        private readonly ConcurrentDictionary<string, HybridWebRtcClient> _connections;
        /// <summary>
        /// Tracks which client holds the single upstream video slot for a device and account, and
        /// decides whether a client's incoming frames may be forwarded.
        /// </summary>
        private readonly HybridVideoRxStreamManager _videoRxStreamManager;

        public event Action<string> ClientAdded;
        public event Action<string> ClientUpdated;
        public event Action<string> ClientRemoved;
        /// <summary>
        /// Raised with the connection id and the zero-based line index once a client's peer
        /// connection on that line is up.
        /// </summary>
        public event Action<string, short> ClientConnectionEstablished;
        public event Action<string, short> ClientConnectionEnded;

        /// <summary>
        /// Every handler attached here is detached again in Dispose, so both lists must be kept in
        /// step when a handler is added or removed.
        /// </summary>
        public HybridVideoWebRtcManager(CollaborationServer collaborationServer,
                                        ICollaborationServerConfiguration collaborationServerConfiguration,
                                        IHubContext<HybridVideoWebRtcSignalingHub> hubContext,
                                        Serilog.ILogger logger)
        {
            _logger = logger;
            _collaborationServer = collaborationServer;
            _collaborationServerConfiguration = collaborationServerConfiguration;
            _hubContext = hubContext;
            _connections = new ConcurrentDictionary<string, HybridWebRtcClient>();
            _videoRxStreamManager = new HybridVideoRxStreamManager(logger);

            _collaborationServer.CollaborationTools.CallConnectionEstablished += OnCollaborationToolCallConnectionEstablished;
            _collaborationServer.CollaborationTools.CallRemoved += OnCollaborationToolCallRemoved;
            _collaborationServer.CollaborationTools.VideoReceived += OnCollaborationToolVideoReceived;
            _collaborationServer.CollaborationTools.VideoKeyFrameNeeded += OnCollaborationToolVideoKeyFrameNeeded;
            _collaborationServer.CollaborationTools.NdiStreamStateChanged += OnNdiStreamStateChanged;
            _collaborationServer.CollaborationTools.NdiChannelSelectionChanged += OnNdiChannelSelectionChanged;
            _collaborationServer.CollaborationTools.WebRtcSettingsChanged += OnWebRtcSettingsChanged;

            _videoRxStreamManager.ConnectionAdded += OnHybridClientVideoRxStreamStarted;
            _videoRxStreamManager.ConnectionRemoved += OnHybridClientVideoRxStreamEnded;
        }

        #region IDisposable implementation

        /// <summary>
        /// Detaches the seven collaboration-tool handlers and the two stream-manager handlers that
        /// the constructor attached, so a disposed manager no longer reacts to call, video or
        /// reservation events.
        /// </summary>
        public void Dispose()
        {
            _collaborationServer.CollaborationTools.CallConnectionEstablished -= OnCollaborationToolCallConnectionEstablished;
            _collaborationServer.CollaborationTools.CallRemoved -= OnCollaborationToolCallRemoved;
            _collaborationServer.CollaborationTools.VideoReceived -= OnCollaborationToolVideoReceived;
            _collaborationServer.CollaborationTools.VideoKeyFrameNeeded -= OnCollaborationToolVideoKeyFrameNeeded;
            _collaborationServer.CollaborationTools.NdiStreamStateChanged -= OnNdiStreamStateChanged;
            _collaborationServer.CollaborationTools.NdiChannelSelectionChanged -= OnNdiChannelSelectionChanged;
            _collaborationServer.CollaborationTools.WebRtcSettingsChanged -= OnWebRtcSettingsChanged;

            _videoRxStreamManager.ConnectionAdded -= OnHybridClientVideoRxStreamStarted;
            _videoRxStreamManager.ConnectionRemoved -= OnHybridClientVideoRxStreamEnded;
        }

        #endregion

        #region public methods

        /// <summary>
        /// Returns a materialized snapshot rather than a lazy query, so callers can enumerate it
        /// while clients are being added or removed; each client's lines are sorted ascending, e.g.
        /// {3, 0, 1} becomes [0, 1, 3].
        /// </summary>
        public IEnumerable<HybridClientInfo> GetClients()
        {
            return _connections.Select(c => new HybridClientInfo
            {
                ConnectionId = c.Key,
                DeviceName = c.Value.DeviceName,
                ClientName = c.Value.ClientName,
                RegisteredLines = c.Value.GetLines().OrderBy(l => l).ToList()
            }).ToList();
        }

        /// <summary>
        /// Adding an id that already exists first removes and resets the old client, so listeners
        /// see ClientRemoved followed by ClientAdded and no stale peer connections survive a
        /// reconnect under the same id.
        /// </summary>
        public void AddClient(string connectionId)
        {
            if (_connections.ContainsKey(connectionId))
            {
                RemoveClient(connectionId);
            }

            var webRtcClient = new HybridWebRtcClient(_logger.ForContext("ConnectionId", connectionId));

            // Handlers are only wired when the add succeeds; each lambda captures connectionId so
            // every client event can be routed back to the right SignalR connection.
            if (_connections.TryAdd(connectionId, webRtcClient))
            {
                webRtcClient.Connected += async (lineIndex) => await OnConnectedToHybridClient(connectionId, lineIndex);
                webRtcClient.Disconnected += (lineIndex) => OnConnectionToHybridClientEnded(connectionId, lineIndex);
                webRtcClient.Description += async (lineIndex, description) => await OnWebRtcDescription(connectionId, lineIndex, description);
                webRtcClient.Candidate += async (lineIndex, candidate) => await OnWebRtcCandidate(connectionId, lineIndex, candidate);
                webRtcClient.ClientVideoReceived += (lineIndex, videoData) => OnHybridClientVideoReceived(connectionId, lineIndex, videoData);

                ClientAdded?.Invoke(connectionId);
            }
        }

        /// <summary>
        /// The upstream video reservation is released even when the id is not in the dictionary, so
        /// a reservation can never outlive its client.
        /// </summary>
        public void RemoveClient(string connectionId)
        {
            _videoRxStreamManager.FreeLine(connectionId);
            if (_connections.TryRemove(connectionId, out HybridWebRtcClient webRtcClient))
            {
                // Reset is called after the entry is gone, so callbacks raised during the reset no
                // longer find this client in the dictionary.
                webRtcClient.Reset();

                ClientRemoved?.Invoke(connectionId);
            }
        }

        /// <summary>
        /// A name can arrive before any other registration, so an unknown id is registered on the
        /// spot instead of being ignored.
        /// </summary>
        public void SetClientName(string connectionId, string clientName)
        {
            if (!_connections.ContainsKey(connectionId))
            {
                AddClient(connectionId);
            }

            if (_connections.TryGetValue(connectionId, out HybridWebRtcClient webRtcClient))
            {
                webRtcClient.SetName(clientName);

                ClientUpdated?.Invoke(connectionId);
            }
        }

        /// <summary>
        /// Replaces the client's line subscription, drops an upstream reservation for a line it no
        /// longer watches, and opens peer connections for lines whose call is already running.
        /// </summary>
        public void UpdateLines(string connectionId, IEnumerable<short> lines, int studio, string deviceName)
        {
            if (!_connections.ContainsKey(connectionId))
            {
                AddClient(connectionId);
            }

            int reservedAccount = _videoRxStreamManager.GetReservedAccountOfClient(connectionId);
            if (reservedAccount > 0)
            {
                short reservedLineIndex = (short)(reservedAccount - 1);
                if (!lines.Contains(reservedLineIndex))
                {
                    _videoRxStreamManager.FreeLine(connectionId);
                }
            }

            if (_connections.TryGetValue(connectionId, out HybridWebRtcClient webRtcClient))
            {
                webRtcClient.UpdateLines(lines, studio, deviceName);

                // IsCallActive takes a one-based account, hence l + 1; this list decides which
                // lines get a peer connection immediately.
                var linesWithActiveCalls = lines.Where(l => _collaborationServer.CollaborationTools.IsCallActive(deviceName, l + 1)).ToList();
                _logger.ForContext("ConnectionId", connectionId)
                    .Debug("PC client {ClientName} subscribed to lines {Lines} of {DeviceName} studio {Studio}; active calls on lines {ActiveLines}.",
                           webRtcClient.ClientName, string.Join(",", lines), deviceName, studio, string.Join(",", linesWithActiveCalls));

                foreach (var lineIndex in lines)
                {
                    if (linesWithActiveCalls.Contains(lineIndex))
                    {
                        // create connection for this line only if there is an active call
                        int minPort = 0, maxPort = 0;
                        if (_collaborationServer.CollaborationTools.TryGetWebRtc(out CollaborationToolWebRtc collaborationToolWebRtc))
                        {
                            // A port range of 0 and 0 is passed when no WebRTC tool exists, its
                            // settings are null, or a specific range is not enabled.
                            var portSettings = collaborationToolWebRtc.GetSettings()?.RtpPortSettings;
                            if (portSettings?.UseSpecificPortRange ?? false)
                            {
                                minPort = portSettings.MinPort;
                                maxPort = portSettings.MaxPort;
                            }
                        }

                        webRtcClient.CreateConnection(lineIndex, minPort, maxPort);
                        // Fire-and-forget: the browser is told to start negotiating this line
                        // without blocking the caller; a send failure is not observed here.
                        Task.Run(async () => await _hubContext.Clients.Client(connectionId).SendAsync("Start", lineIndex));
                    }
                }

                ClientUpdated?.Invoke(connectionId);
            }
        }

        public void ReserveVideoStreamForClient(string connectionId, short lineIndex)
        {
            if (_connections.TryGetValue(connectionId, out HybridWebRtcClient webRtcClient))
            {
                int accountIndex = lineIndex + 1;

                _videoRxStreamManager.ReserveLine(connectionId, webRtcClient.DeviceName, accountIndex);
            }
        }

        /// <summary>
        /// Uses TryFreeLine with device and account, so only a matching reservation of this client
        /// is released, unlike RemoveClient which frees whatever the client holds.
        /// </summary>
        public void FreeVideoStreamForClient(string connectionId, short lineIndex)
        {
            if (_connections.TryGetValue(connectionId, out HybridWebRtcClient webRtcClient))
            {
                int accountIndex = lineIndex + 1;

                _videoRxStreamManager.TryFreeLine(connectionId, webRtcClient.DeviceName, accountIndex);
            }
        }

        /// <summary>
        /// Applies the browser's SDP to the peer connection of that line; unknown connection ids
        /// are silently ignored, as in the other per-client calls below.
        /// </summary>
        public void SetDescription(string connectionId, short lineIndex, RTCSessionDescriptionInit description)
        {
            if (_connections.TryGetValue(connectionId, out HybridWebRtcClient webRtcClient))
            {
                webRtcClient.SetDescription(lineIndex, description);
            }
        }

        public void SetIceCandidate(string connectionId, short lineIndex, RTCIceCandidateInit candidate)
        {
            if (_connections.TryGetValue(connectionId, out HybridWebRtcClient webRtcClient))
            {
                webRtcClient.SetIceCandidate(lineIndex, candidate);
            }
        }

        /// <summary>
        /// Forwards a key-frame request from the browser to the collaboration server for the
        /// client's device and the account derived from the line.
        /// </summary>
        public void RequestKeyFrameFromCollaborationServer(string connectionId, short lineIndex)
        {
            if (_connections.TryGetValue(connectionId, out HybridWebRtcClient webRtcClient))
            {
                int accountIndex = lineIndex + 1;
                string deviceName = webRtcClient.DeviceName;

                _collaborationServer.CollaborationTools.RequestVideoKeyFrame(deviceName, accountIndex);
            }
        }

        public bool ClientHasConnectionOnLine(string connectionId, short lineIndex)
        {
            return _connections.TryGetValue(connectionId, out HybridWebRtcClient webRtcClient) && webRtcClient.HasConnectionWithLine(lineIndex);
        }

        /// <summary>
        /// An unknown connection id yields an empty statistics object rather than null.
        /// </summary>
        public WebRtcStats GetClientConnectionStats(string connectionId, short lineIndex)
        {
            if (_connections.TryGetValue(connectionId, out HybridWebRtcClient webRtcClient))
            {
                return webRtcClient.GetConnectionStatistics(lineIndex);
            }

            return new WebRtcStats();
        }

        public bool IsVideoRxStreamReserved(string connectionId, string deviceName, int accountIndex)
        {
            return _videoRxStreamManager.IsStreamReservedByClient(connectionId, accountIndex);
        }

        /// <summary>
        /// Inverted form of the stream manager's permission check: true when this client may not
        /// currently send video for that account.
        /// </summary>
        public bool IsVideoRxStreamBlocked(string connectionId, string deviceName, int accountIndex)
        {
            return !_videoRxStreamManager.IsStreamingAllowed(connectionId, deviceName, accountIndex);
        }

        #endregion

        #region methods

        /// <summary>
        /// Selects clients by exact, case-sensitive device name and line subscription, which is the
        /// audience for call start, call end, video and key-frame events; subscribed does not imply
        /// a peer connection exists yet.
        /// </summary>
        private IDictionary<string, HybridWebRtcClient> GetHybridClients(string deviceName, short lineIndex)
        {
            return _connections
                .Where(c => c.Value.DeviceName.Equals(deviceName) && c.Value.SubscribedToLine(lineIndex))
                .ToDictionary(k => k.Key, v => v.Value);
        }

        /// <summary>
        /// Maps the native frame format: i420 becomes IYUV, nv12 becomes NV12, and Invalid or any
        /// other value falls back to I420. Stride is set to the width and the data pointer is
        /// passed through unchanged.
        /// </summary>
        private VideoBuffer ConvertVideoFrameBuffer(VideoFrameBuffer buffer)
        {
            VideoFormat format = VideoFormat.I420;
            switch (buffer.Format)
            {
                case VideoFormatType.Invalid:
                    format = VideoFormat.I420;
                    break;

                case VideoFormatType.i420:
                    format = VideoFormat.IYUV;
                    break;

                case VideoFormatType.nv12:
                    format = VideoFormat.NV12;
                    break;
            }

            var videoBuffer = new VideoBuffer
            {
                Width = buffer.Width,
                Height = buffer.Height,
                Data = buffer.DataPtr,
                DataSize = buffer.DataSize,
                Format = format,
                Fps = buffer.Fps,
                Stride = buffer.Width,
                TimeStamp = buffer.TimeStamp,
            };

            return videoBuffer;
        }

        private void OnCollaborationToolCallConnectionEstablished(CollaborationToolType type, CollaborationServerCallUpdatedEventArgs eventArgs)
        {
            var lineIndex = (short)(eventArgs.PbxAccountIndex - 1);
            var webRtcClients = GetHybridClients(eventArgs.HybridDeviceName, lineIndex);

            // With no subscriber only a diagnostic is logged, listing each client as device:lines
            // with "-" for an empty device name, e.g. "studioA:0,1; -:".
            if (webRtcClients.Values.Count == 0)
            {
                var knownSubscriptions = string.Join("; ", _connections.Values.Select(c =>
                    (string.IsNullOrEmpty(c.DeviceName) ? "-" : c.DeviceName)
                    + ":" + string.Join(",", c.GetLines().OrderBy(l => l))));
                _logger.Information("{Tool} call on line {LineIndex} of {DeviceName} connected, but no PC client is subscribed to this line (subscriptions: {Subscriptions}).",
                                    type, lineIndex, eventArgs.HybridDeviceName, string.IsNullOrEmpty(knownSubscriptions) ? "none" : knownSubscriptions);
            }
            else
            {
                _logger.Debug("{Tool} call on line {LineIndex} of {DeviceName} connected: starting video to {Count} PC client(s).",
                              type, lineIndex, eventArgs.HybridDeviceName, webRtcClients.Values.Count);
            }

            foreach (var webRtcClient in webRtcClients.Values)
            {
                int minPort = 0, maxPort = 0;
                if (_collaborationServer.CollaborationTools.TryGetWebRtc(out CollaborationToolWebRtc collaborationToolWebRtc))
                {
                    var portSettings = collaborationToolWebRtc.GetSettings()?.RtpPortSettings;
                    if (portSettings?.UseSpecificPortRange ?? false)
                    {
                        minPort = portSettings.MinPort;
                        maxPort = portSettings.MaxPort;
                    }
                }

                // One peer connection per subscribed client for this line, using the same
                // port-range rule as UpdateLines.
                webRtcClient.CreateConnection(lineIndex, minPort, maxPort);
            }

            // The id list is fetched again instead of reusing the earlier dictionary, so a client
            // subscribing in between also receives Start.
            var connectionIds = GetHybridClients(eventArgs.HybridDeviceName, lineIndex).Keys.ToList().AsReadOnly();
            Task.Run(async () => await _hubContext.Clients.Clients(connectionIds).SendAsync("Start", lineIndex));
        }

        private void OnCollaborationToolCallRemoved(CollaborationToolType type, CollaborationServerCallRemovedEventArgs eventArgs)
        {
            var lineIndex = (short)(eventArgs.PbxAccountIndex - 1);
            var webRtcClients = GetHybridClients(eventArgs.HybridDeviceName, lineIndex);

            foreach (var webRtcClient in webRtcClients.Values)
            {
                webRtcClient.EndConnection(lineIndex);
            }

            // The HangUp audience is taken from the snapshot made before the connections were
            // ended, i.e. the clients subscribed at that moment.
            var connectionIds = webRtcClients.Keys.ToList().AsReadOnly();
            Task.Run(async () => await _hubContext.Clients.Clients(connectionIds).SendAsync("HangUp", lineIndex));

            // The upstream reservation for this device and account is released regardless of who
            // holds it, since the call it fed no longer exists.
            _videoRxStreamManager.ForceFreeLine(eventArgs.HybridDeviceName, eventArgs.PbxAccountIndex);
        }

        private void OnCollaborationToolVideoReceived(CollaborationToolType type, CollaborationToolVideoReceivedEventArgs eventArgs)
        {
            var lineIndex = (short)(eventArgs.PbxAccountIndex - 1);
            var webRtcClients = GetHybridClients(eventArgs.HybridDeviceName, lineIndex);

            foreach (var webRtcClient in webRtcClients.Values)
            {
                // Any format other than I420 is sent as NV12; stride and length are passed as
                // received.
                if (eventArgs.Format == VideoFormat.I420)
                {
                    webRtcClient.SendI420Video(lineIndex, eventArgs.Width, eventArgs.Height, eventArgs.Stride, eventArgs.Data, eventArgs.DataLength);
                }
                else
                {
                    webRtcClient.SendNV12Video(lineIndex, eventArgs.Width, eventArgs.Height, eventArgs.Stride, eventArgs.Data, eventArgs.DataLength);
                }
            }
        }

        /// <summary>
        /// The collaboration side needs a key frame, so every subscribed client is asked to produce
        /// one on its peer connection for that line.
        /// </summary>
        private void OnCollaborationToolVideoKeyFrameNeeded(CollaborationToolType type, CollaborationToolVideoKeyFrameNeededEventArgs eventArgs)
        {
            var lineIndex = (short)(eventArgs.PbxAccountIndex - 1);
            var webRtcClients = GetHybridClients(eventArgs.HybridDeviceName, lineIndex);

            foreach (var webRtcClient in webRtcClients.Values)
            {
                webRtcClient.RequestKeyFrame(lineIndex);
            }
        }

        private void OnNdiStreamStateChanged(CollaborationToolType type, CollaborationToolNdiStreamStateChangedEventArgs eventArgs)
        {
            var lineIndex = (short)(eventArgs.PbxAccountIndex - 1);
            // Unlike call events, NDI updates go only to clients that already have a peer
            // connection on the line, not to every subscriber.
            var connectionIds = _connections
                .Where(c => c.Value.DeviceName.Equals(eventArgs.HybridDeviceName) && c.Value.HasConnectionWithLine(lineIndex))
                .Select(c => c.Key).ToList().AsReadOnly();

            // The send is not awaited; delivery errors are not observed by this handler.
            _hubContext.Clients.Clients(connectionIds).SendAsync("SetNdiStream", lineIndex, eventArgs.IsActive);
        }

        private void OnNdiChannelSelectionChanged(CollaborationToolType type, CollaborationToolNdiChannelSelectionChangedEventArgs eventArgs)
        {
            var lineIndex = (short)(eventArgs.PbxAccountIndex - 1);
            var connectionIds = _connections
                .Where(c => c.Value.DeviceName.Equals(eventArgs.HybridDeviceName) && c.Value.HasConnectionWithLine(lineIndex))
                .Select(c => c.Key).ToList().AsReadOnly();

            _hubContext.Clients.Clients(connectionIds).SendAsync("SetNdiOutputChannelSelection", lineIndex, eventArgs.NdiChannelIndex);
        }

        /// <summary>
        /// Settings are read fresh from configuration and broadcast to every connected client, not
        /// only the registered ones.
        /// </summary>
        private void OnWebRtcSettingsChanged()
        {
            HybridClientWebRtcSettings settings = _collaborationServerConfiguration.GetHybridClientWebRtcSettings();
            _hubContext.Clients.All.SendAsync("SetWebRtcSettings", settings);
        }

        private void OnHybridClientVideoRxStreamStarted(string connectionId, string deviceName, int accountIndex)
        {
            // Registers the reserving client as the video sender, then tells every other client of
            // the same device that the line is blocked and the reserving client that it holds the
            // reservation; the blocked message is not filtered by line subscription.
            _collaborationServer.CollaborationTools.RegisterHybridClientVideoSender(accountIndex, deviceName);

            var connectionIds = _connections
                .Where(c => c.Value.DeviceName == deviceName)
                .Where(c => c.Key != connectionId)
                .Select(c => c.Key).ToList().AsReadOnly();

            var lineIndex = (short)(accountIndex - 1);

            _hubContext.Clients.Clients(connectionIds).SendAsync("VideoRxStreamBlocked", lineIndex);
            _hubContext.Clients.Client(connectionId).SendAsync("VideoRxStreamReserved", lineIndex);
        }

        /// <summary>
        /// Removes the sender and tells every client of the device, including the former holder,
        /// that the line's upstream stream is open again.
        /// </summary>
        private void OnHybridClientVideoRxStreamEnded(string deviceName, int accountIndex)
        {
            _collaborationServer.CollaborationTools.RemoveHybridClientVideoSender(accountIndex, deviceName);

            var connectionIds = _connections
                .Where(c => c.Value.DeviceName == deviceName)
                .Select(c => c.Key).ToList().AsReadOnly();

            var lineIndex = (short)(accountIndex - 1);

            _hubContext.Clients.Clients(connectionIds).SendAsync("VideoRxStreamOpened", lineIndex);
        }

        /// <summary>
        /// Runs when a client's peer connection on a line comes up: pushes the current NDI
        /// streaming state for device, account and studio, then requests a key frame from the
        /// collaboration server before raising ClientConnectionEstablished.
        /// </summary>
        private async Task OnConnectedToHybridClient(string connectionId, short lineIndex)
        {
            if (_connections.TryGetValue(connectionId, out HybridWebRtcClient webRtcClient))
            {
                int accountIndex = lineIndex + 1;
                string deviceName = webRtcClient.DeviceName;
                int studio = webRtcClient.Studio;
                var ndiState = _collaborationServer.CollaborationTools.GetNdiStreamingState(deviceName, accountIndex, studio);

                var client = _hubContext.Clients.Client(connectionId);
                if (client != null)
                {
                    await client.SendAsync("SetNdiStream", lineIndex, ndiState);
                }

                _collaborationServer.CollaborationTools.RequestVideoKeyFrame(deviceName, accountIndex);

                ClientConnectionEstablished?.Invoke(connectionId, lineIndex);
            }
        }

        private void OnConnectionToHybridClientEnded(string connectionId, short lineIndex)
        {
            if (_connections.TryGetValue(connectionId, out HybridWebRtcClient webRtcClient))
            {
                ClientConnectionEnded?.Invoke(connectionId, lineIndex);
            }
        }

        /// <summary>
        /// The SDP type enum is sent as its member name string alongside the raw SDP, in an
        /// anonymous object serialized by SignalR.
        /// </summary>
        private async Task OnWebRtcDescription(string connectionId, short lineIndex, RTCSessionDescriptionInit description)
        {
            if (_connections.TryGetValue(connectionId, out HybridWebRtcClient webRtcClient))
            {
                var remoteDescription = new
                {
                    type = Enum.GetName(typeof(RTCSdpType), description.type),
                    sdp = description.sdp
                };

                var client = _hubContext.Clients.Client(connectionId);
                if (client != null)
                {
                    await client.SendAsync("Description", lineIndex, remoteDescription);
                }
            }
        }

        private async Task OnWebRtcCandidate(string connectionId, short lineIndex, RTCIceCandidate candidate)
        {
            var client = _hubContext.Clients.Client(connectionId);

            if (client != null)
            {
                // The candidate is round-tripped through its JSON form into the init type sent to
                // the browser; if parsing fails the candidate is dropped without logging.
                if (RTCIceCandidateInit.TryParse(candidate.toJSON(), out RTCIceCandidateInit remoteCandidate))
                {
                    await client.SendAsync("IceCandidate", lineIndex, remoteCandidate);
                }
            }
        }

        /// <summary>
        /// Frames from a client reach the collaboration server only while the stream manager allows
        /// this client to stream for the device and account; otherwise they are discarded.
        /// </summary>
        private void OnHybridClientVideoReceived(string connectionId, short lineIndex, VideoFrameBuffer videoBuffer)
        {
            if (_connections.TryGetValue(connectionId, out HybridWebRtcClient webRtcClient))
            {
                int accountIndex = lineIndex + 1;
                string deviceName = webRtcClient.DeviceName;

                if (_videoRxStreamManager.IsStreamingAllowed(connectionId, deviceName, accountIndex))
                {
                    var videoFrame = ConvertVideoFrameBuffer(videoBuffer);
                    _collaborationServer.CollaborationTools.SendHybridClientVideo(deviceName, accountIndex, videoFrame);
                }
            }
        }

        #endregion
    }
}
