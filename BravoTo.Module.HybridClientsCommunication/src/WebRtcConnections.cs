/*
 * Keeps at most one WebRtcConnection per line index and merges their events into one set of
 * line-tagged events. Add, Remove and RemoveAll are serialised by a lock, so replacing or tearing
 * down connections cannot interleave. Lookups for signalling, video and statistics read the
 * concurrent dictionary without the lock. Calls for a line with no connection do nothing, and
 * statistics return a default value.
 */
using BravoTo.Module.WebRtc.Models;
using SIPSorcery.Net;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using WebRtcNativeSharp.Models;

namespace BravoTo.Module.HybridClientsCommunication.WebRtc
{
    internal class WebRtcConnections
    {
        /// <summary>
        /// Keyed by line index. It is written only under _connectionsLock, while readers use it
        /// lock-free.
        /// </summary>
        private readonly ConcurrentDictionary<short, WebRtcConnection> _connections;

        public event Action<short> Connected;
        public event Action<short> Disconnected;
        public event Action<short, RTCSessionDescriptionInit> Description;
        public event Action<short, RTCIceCandidate> Candidate;
        public event Action<short, VideoFrameBuffer> VideoReceived;

        /// <summary>
        /// Returns the current keys in ascending order, for example {5, 1, 3} gives 1, 3, 5.
        /// </summary>
        public IEnumerable<short> Lines => _connections.Keys.OrderBy(l => l);

        public WebRtcConnections()
        {
            _connections = new ConcurrentDictionary<short, WebRtcConnection>();
        }

        /// <summary>
        /// Makes a remove followed by an add for one line a single step with respect to other Add,
        /// Remove and RemoveAll calls.
        /// </summary>
        private readonly object _connectionsLock = new object();

        /// <summary>
        /// Replaces any existing connection for the line. The old one is unsubscribed and disposed
        /// before the new one is created.
        /// </summary>
        public void Add(short lineIndex, int minRtpPort, int maxRtpPort)
        {
            lock (_connectionsLock)
            {
                RemoveConnection(lineIndex);
                AddConnection(lineIndex, minRtpPort, maxRtpPort);
            }
        }

        public void Remove(short lineIndex)
        {
            lock (_connectionsLock)
            {
                RemoveConnection(lineIndex);
            }
        }

        /// <summary>
        /// Keys are copied first because RemoveConnection deletes entries while the loop runs.
        /// </summary>
        public void RemoveAll()
        {
            lock (_connectionsLock)
            {
                foreach (var lineIndex in _connections.Keys.ToList())
                {
                    RemoveConnection(lineIndex);
                }
            }
        }

        public bool ConnectionExists(short lineIndex)
        {
            return _connections.ContainsKey(lineIndex);
        }

        /// <summary>
        /// The enum is passed as its name, for example RTCSdpType.answer becomes "answer", the same
        /// spelling WebRtcConnection's GetSdpType maps back.
        /// </summary>
        public void SetDescription(short lineIndex, RTCSessionDescriptionInit description)
        {
            if (_connections.TryGetValue(lineIndex, out var connection))
            {
                connection.Client.SetDescription(description.type.ToString(), description.sdp.ToString());
            }
        }

        public void SetIceCandidate(short lineIndex, RTCIceCandidateInit candidate)
        {
            if (_connections.TryGetValue(lineIndex, out var connection))
            {
                connection.Client.SetIceCandidate(candidate.sdpMid, candidate.sdpMLineIndex, candidate.candidate);
            }
        }

        /// <summary>
        /// The native send takes the buffer size as int, so dataSize is cast down.
        /// </summary>
        public void SendI420Video(short lineIndex, int width, int height, int stride, nint data, long dataSize)
        {
            if (_connections.TryGetValue(lineIndex, out var connection))
            {
                connection.Client.SendI420Video(data, (int)dataSize, width, height, stride);
            }
        }

        public void SendNV12Video(short lineIndex, int width, int height, int stride, nint data, long dataSize)
        {
            if (_connections.TryGetValue(lineIndex, out var connection))
            {
                connection.Client.SendNV12Video(data, (int)dataSize, width, height, stride);
            }
        }

        /// <summary>
        /// Returns default when the line has no connection.
        /// </summary>
        public WebRtcStats GetConnectionStats(short lineIndex)
        {
            if (_connections.TryGetValue(lineIndex, out var connection))
            {
                return connection.Client.GetStats();
            }

            return default;
        }
        /// <summary>
        /// Events are hooked up only if the entry was actually added. Under Add's lock the key has
        /// just been removed, so TryAdd succeeds on that path.
        /// </summary>
        private WebRtcConnection AddConnection(short lineIndex, int minRtpPort, int maxRtpPort)
        {
            var connection = new WebRtcConnection(lineIndex, minRtpPort, maxRtpPort);

            if (_connections.TryAdd(lineIndex, connection))
            {
                connection.Connected += OnConnected;
                connection.Disconnected += OnDisconnected;
                connection.Description += OnDescription;
                connection.IceCandidate += OnIceCandidate;
                connection.VideoReceived += OnVideoReceived;
            }

            return connection;
        }

        /// <summary>
        /// Handlers are detached before Dispose, so teardown is not forwarded. The result tells
        /// whether the line had a connection.
        /// </summary>
        private bool RemoveConnection(short lineIndex)
        {
            if (_connections.TryRemove(lineIndex, out var connection))
            {
                connection.Connected -= OnConnected;
                connection.Disconnected -= OnDisconnected;
                connection.Description -= OnDescription;
                connection.IceCandidate -= OnIceCandidate;
                connection.VideoReceived -= OnVideoReceived;
                connection.Dispose();
                return true;
            }

            return false;
        }

        private void OnConnected(short lineIndex)
        {
            Connected?.Invoke(lineIndex);
        }

        private void OnDisconnected(short lineIndex)
        {
            Disconnected?.Invoke(lineIndex);
        }

        private void OnDescription(short lineIndex, RTCSessionDescriptionInit description)
        {
            Description?.Invoke(lineIndex, description);
        }

        private void OnIceCandidate(short lineIndex, RTCIceCandidate candidate)
        {
            Candidate?.Invoke(lineIndex, candidate);
        }
        private void OnVideoReceived(short lineIndex, VideoFrameBuffer video)
        {
            VideoReceived?.Invoke(lineIndex, video);
        }
    }
}
