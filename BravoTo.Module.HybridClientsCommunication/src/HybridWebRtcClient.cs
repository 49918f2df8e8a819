/*
 * Runs WebRTC video exchange with a PC client, one peer connection per line index, on top of
 * WebRtcConnections. Callers pass in signalling (session descriptions and ICE candidates) and
 * outgoing video frames. The outgoing signalling, connect and disconnect notices and received
 * frames come back out through this class's own events, tagged with the line index. Connected and
 * disconnected notices update a per-line "connected" set, which lets video sends log a drop only
 * once per line while no live connection exists. UpdateLines and Reset tear down every connection
 * before the subscribed line list and device name are replaced.
 */
using BravoTo.Module.WebRtc.Models;
using Serilog;
using SIPSorcery.Net;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using WebRtcNativeSharp.Models;

namespace BravoTo.Module.HybridClientsCommunication.WebRtc
{
    public class HybridWebRtcClient : IDisposable
    {
        private readonly ILogger _logger;
        private readonly List<short> _lines;
        private readonly WebRtcConnections _connections;
        /// <summary>
        /// Used as a concurrent set (the byte value is ignored). It holds the lines whose
        /// connection has raised Connected and not since disconnected or been reset.
        /// </summary>
        private readonly ConcurrentDictionary<short, byte> _connectedLines = new ConcurrentDictionary<short, byte>();
        /// <summary>
        /// Lines that already have a dropped-video message logged. Clearing a line's entry lets the
        /// next drop on that line be logged again.
        /// </summary>
        private readonly ConcurrentDictionary<short, byte> _videoDropLogged = new ConcurrentDictionary<short, byte>();
        private string _deviceName;
        private int _studio;
        private string _clientName;

        public string DeviceName => _deviceName;

        /// <summary>
        /// Studio ID.
        /// </summary>
        public int Studio => _studio;

        public string ClientName => _clientName;

        public event Action<short> Connected;
        public event Action<short> Disconnected;
        public event Action<short, RTCSessionDescriptionInit> Description;
        public event Action<short, RTCIceCandidate> Candidate;
        public event Action<short, VideoFrameBuffer> ClientVideoReceived;
        public event Action LinesUpdated;

        /// <summary>
        /// Subscribes to the connection set's events once for the object's lifetime; Dispose
        /// detaches them.
        /// </summary>
        public HybridWebRtcClient(ILogger logger)
        {
            _logger = logger;
            _lines = new List<short>();
            _connections = new WebRtcConnections();
            _deviceName = "";

            _connections.Connected += OnWebRtcConnected;
            _connections.Disconnected += OnWebRtcDisconnected;
            _connections.Description += OnWebRtcDescription;
            _connections.Candidate += OnWebRtcIceCandidate;
            _connections.VideoReceived += OnWebRtcVideoReceived;
        }

        /// <summary>
        /// Reset runs before the handlers are detached, so every connection is torn down while this
        /// object is still listening to the connection set.
        /// </summary>
        public void Dispose()
        {
            Reset();

            _connections.Connected -= OnWebRtcConnected;
            _connections.Disconnected -= OnWebRtcDisconnected;
            _connections.Description -= OnWebRtcDescription;
            _connections.Candidate -= OnWebRtcIceCandidate;
            _connections.VideoReceived -= OnWebRtcVideoReceived;
        }

        /// <summary>
        /// Returns a copy, so callers can enumerate it while UpdateLines replaces the list.
        /// </summary>
        public IEnumerable<short> GetLines()
        {
            return _lines.ToList();
        }

        /// <summary>
        /// Every existing connection is closed, including those for lines present in both the old
        /// and the new list, so callers must create connections again after this. LinesUpdated
        /// fires only after the lines, studio and device name all hold their new values.
        /// </summary>
        public void UpdateLines(IEnumerable<short> lines, int studio, string deviceName)
        {
            Reset();

            _lines.Clear();
            _lines.AddRange(lines);
            _deviceName = deviceName;
            _studio = studio;

            LinesUpdated?.Invoke();
        }

        public void SetName(string clientName)
        {
            _clientName = clientName;
        }

        /// <summary>
        /// Clears this line's flags before the connection set replaces any existing connection for
        /// the line, so the fresh connection starts as not connected and not yet logged.
        /// </summary>
        public void CreateConnection(short lineIndex, int minRtpPort, int maxRtpPort)
        {
            ResetLineState(lineIndex);
            _connections.Add(lineIndex, minRtpPort, maxRtpPort);
        }

        public void EndConnection(short lineIndex)
        {
            _connections.Remove(lineIndex);
            ResetLineState(lineIndex);
        }

        /// <summary>
        /// Checks only the configured line list, not whether a connection exists.
        /// </summary>
        public bool SubscribedToLine(short lineIndex)
        {
            return _lines.Contains(lineIndex);
        }

        public bool HasConnectionWithLine(short lineIndex)
        {
            return _connections.ConnectionExists(lineIndex);
        }

        /// <summary>
        /// The existence flag is logged because the connection set silently ignores descriptions
        /// for lines without a connection.
        /// </summary>
        public void SetDescription(short lineIndex, RTCSessionDescriptionInit description)
        {
            _logger.Debug(
                "Received {Type} from PC client for line {LineIndex} of {DeviceName} (connection exists: {ConnectionExists}).",
                description?.type,
                lineIndex,
                _deviceName,
                _connections.ConnectionExists(lineIndex));
            _connections.SetDescription(lineIndex, description);
        }

        public void SetIceCandidate(short lineIndex, RTCIceCandidateInit candidate)
        {
            _connections.SetIceCandidate(lineIndex, candidate);
        }

        /// <summary>
        /// Logs at most once per line while it is not connected, then forwards the frame anyway.
        /// The connection set drops it if no connection exists for the line.
        /// </summary>
        public void SendI420Video(short lineIndex, int width, int height, int stride, nint data, long dataSize)
        {
            LogVideoDropOnce(lineIndex);
            _connections.SendI420Video(lineIndex, width, height, stride, data, dataSize);
        }

        public void SendNV12Video(short lineIndex, int width, int height, int stride, nint data, long dataSize)
        {
            LogVideoDropOnce(lineIndex);
            _connections.SendNV12Video(lineIndex, width, height, stride, data, dataSize);
        }

        private void LogVideoDropOnce(short lineIndex)
        {
            if (_connectedLines.ContainsKey(lineIndex) || !_videoDropLogged.TryAdd(lineIndex, 0))
            {
                return;
            }

            if (_connections.ConnectionExists(lineIndex))
            {
                _logger.Debug(
                    "Video for line {LineIndex} of {DeviceName} not sent yet: WebRTC connection to PC client not connected.",
                    lineIndex,
                    _deviceName);
            }
            else
            {
                _logger.Debug(
                    "Video for line {LineIndex} of {DeviceName} dropped: no WebRTC connection to PC client.",
                    lineIndex,
                    _deviceName);
            }
        }

        private void ResetLineState(short lineIndex)
        {
            _connectedLines.TryRemove(lineIndex, out _);
            _videoDropLogged.TryRemove(lineIndex, out _);
        }

        public void RequestKeyFrame(short lineIndex)
        {
        }

        /// <summary>
        /// Studio and client name are left unchanged; the lines, device name, connections and
        /// per-line flags are all cleared.
        /// </summary>
        public void Reset()
        {
            _logger.Verbose("Reset Hybrid video client. (Active connections: {Lines})", string.Join(", ", _connections.Lines));
            _connections.RemoveAll();
            _connectedLines.Clear();
            _videoDropLogged.Clear();
            _lines.Clear();
            _deviceName = "";
        }

        /// <summary>
        /// Returns the connection set's default value when the line has no connection.
        /// </summary>
        public WebRtcNativeSharp.Models.WebRtcStats GetConnectionStatistics(short lineIndex)
        {
            return _connections.GetConnectionStats(lineIndex);
        }

        private RTCSdpType GetSdpType(string type)
        {
            switch (type)
            {
                case "answer":
                    return RTCSdpType.answer;
                case "offer":
                    return RTCSdpType.offer;
                case "pranswer":
                    return RTCSdpType.pranswer;
                case "rollback":
                    return RTCSdpType.rollback;
                default:
                    return RTCSdpType.offer;
            }
        }
        /// <summary>
        /// Marking the line connected stops further drop logging for it.
        /// </summary>
        private void OnWebRtcConnected(short lineIndex)
        {
            _logger.Debug("Hybrid WebRTC client connected. LineIndex={LineIndex}, device {DeviceName}.", lineIndex, _deviceName);
            _connectedLines[lineIndex] = 0;
            Connected?.Invoke(lineIndex);
        }

        /// <summary>
        /// Clearing both flags means video still arriving after a disconnect is reported once more.
        /// </summary>
        private void OnWebRtcDisconnected(short lineIndex)
        {
            _logger.Debug("Hybrid WebRTC client disconnected. LineIndex={LineIndex}, device {DeviceName}.", lineIndex, _deviceName);
            _connectedLines.TryRemove(lineIndex, out _);
            _videoDropLogged.TryRemove(lineIndex, out _);
            Disconnected?.Invoke(lineIndex);
        }
        /// <summary>
        /// Logs the outgoing description, which subscribers are expected to relay to the PC client.
        /// </summary>
        private void OnWebRtcDescription(short lineIndex, RTCSessionDescriptionInit description)
        {
            _logger.Debug(
                "Sending {Type} to PC client for line {LineIndex} of {DeviceName}.",
                description?.type,
                lineIndex,
                _deviceName);
            Description?.Invoke(lineIndex, description);
        }
        private void OnWebRtcIceCandidate(short lineIndex, RTCIceCandidate candidate)
        {
            Candidate?.Invoke(lineIndex, candidate);
        }

        private void OnWebRtcVideoReceived(short lineIndex, VideoFrameBuffer frame)
        {
            ClientVideoReceived?.Invoke(lineIndex, frame);
        }
    }
}
