/*
 * Wraps a native WebRtcNativeSharp PeerConnection behind IWebRtcClient, forwarding calls to it and
 * re-raising its events with plain arguments. The constructor subscribes to the native events,
 * builds a PeerConnectionConfig from the optional STUN, TURN, port and bitrate settings, and hands
 * that config to the connection. A 500 ms timer starts when the state reaches Connected and stops
 * on Closed, and on each tick it copies native stats into _stats. GetStats, three of the bitrate
 * properties and the Fps of received video all read that snapshot. Dispose tears down in a fixed
 * order and shares _statsLock with the timer callback, so the native stats call and the native
 * Dispose never overlap.
 */
using System;
using System.Timers;
using WebRtcNativeSharp;
using WebRtcNativeSharp.Models;
using BravoTo.Module.WebRtc.Models;
using System.Threading;
using System.Diagnostics;

namespace BravoTo.Module.WebRtc {
    public class WebRtcNativeClient : IWebRtcClient {
        // Convert Stopwatch ticks to microseconds without overflow
        private static readonly double MicrosPerTick = 1000000.0 / Stopwatch.Frequency;

        /// <summary>
        /// Supplies the timestamp for every Send*Video call. For example, with a frequency of
        /// 10,000,000 ticks per second MicrosPerTick is 0.1, so a timestamp of 25,000,000 ticks
        /// gives 2,500,000 µs. Stopwatch counts from an arbitrary origin, so only the differences
        /// between frames carry meaning.
        /// </summary>
        private static long NowMicros() {
            return (long)(Stopwatch.GetTimestamp() * MicrosPerTick);
        }

        /// <summary>
        /// Queries the native connection on every read, whereas the other three rates read the
        /// snapshot the stats timer last stored.
        /// </summary>
        public long AudioRxInBitsPerSecond {
            get { return (long)this._peerConnection.GetStats().InboundAudioStats.BytesReceivedInBitsPerSecond; }
        }

        public long AudioTxInBitsPerSecond {
            get { return (long)this._stats.OutboundAudioStats.BytesSentInBitsPerSecond; }
        }

        public long VideoRxInBitsPerSecond {
            get { return (long)this._stats.InboundVideoStats.BytesReceivedInBitsPerSecond; }
        }

        public long VideoTxInBitsPerSecond {
            get { return (long)this._stats.OutboundVideoStats.BytesSentInBitsPerSecond; }
        }

        public event WebRtcConnectionFunctionDelegates.WebRtcAudioReceivedDelegate AudioReceived;
        public event WebRtcConnectionFunctionDelegates.WebRtcConnectionStatusDelegate Connected;
        public event WebRtcConnectionFunctionDelegates.WebRtcConnectionStatusDelegate Disconnected;
        public event WebRtcConnectionFunctionDelegates.WebRtcConnectionStateChangedDelegate ConnectionStateChanged;
        public event WebRtcConnectionFunctionDelegates.WebRtcDescriptionDelegate Description;
        public event WebRtcConnectionFunctionDelegates.WebRtcIceCandidateDelegate IceCandidate;
        public event WebRtcConnectionFunctionDelegates.WebRtcVideoReceivedDelegate VideoReceived;

        /// <summary>
        /// Starts at construction time and is set to DateTime.Now after each Send*Video call
        /// returns, which shows how long ago a frame was last pushed.
        /// </summary>
        public DateTime LastVideoTx { get; set; }

        private readonly PeerConnection _peerConnection;
        /// <summary>
        /// A single instance is reused for every received frame; OnVideoReceived overwrites its
        /// fields before each VideoReceived raise.
        /// </summary>
        private readonly VideoFrameBuffer _videoReceiveBuffer;
        private readonly System.Timers.Timer _statsTimer;
        private WebRtcStats _stats;
        /// <summary>
        /// 0 while live and 1 once Dispose has run; it is changed only through Interlocked and read
        /// with Volatile so the timer thread sees the change.
        /// </summary>
        private int _disposed;
        private readonly object _statsLock = new object();
        
        /// <summary>
        /// Subscribes to the native events and then applies the configuration. The stats timer is
        /// created here but stays stopped until the connection reports Connected, and a
        /// maxReceiveVideoBitrateInKbits of 0 is passed through unchanged.
        /// </summary>
        public WebRtcNativeClient(StunServerConfig stunServerConfig = null, TurnServerConfig[] turnServersConfig = null, RtpPortConfig rtpPortConfig = null, int maxReceiveVideoBitrateInKbits = 0) {
            this._peerConnection = new PeerConnection();
            this._peerConnection.ConnectionStateChange += this.OnConnectionStateChange;
            this._peerConnection.Description += this.OnDescription;
            this._peerConnection.IceCandidate += this.OnIceCandidate;
            this._peerConnection.AudioReceived += this.OnAudioReceived;
            this._peerConnection.VideoReceived += this.OnVideoReceived;

            this._statsTimer = new System.Timers.Timer(500);
            this._statsTimer.Elapsed += this.OnStatsTimerElapsed;

            this._videoReceiveBuffer = new VideoFrameBuffer();

            this.ApplyConfiguration(stunServerConfig, turnServersConfig, rtpPortConfig, maxReceiveVideoBitrateInKbits);
            this.LastVideoTx = DateTime.Now;
        }

        public void Dispose() {
            // Only the first caller, even among concurrent ones, swaps out a 0 and carries on;
            // every other call returns here.
            if (Interlocked.Exchange(ref this._disposed, 1) != 0) {
                return;
            }

            // Stopping and unhooking the timer does not stop an Elapsed callback that is already
            // queued, so the native Dispose below still takes the lock.
            this._statsTimer.Stop();
            this._statsTimer.Elapsed -= this.OnStatsTimerElapsed;
            this._statsTimer.Close();
            // The native handlers are detached before disposal so the connection keeps no
            // delegates pointing back at this object.
            this._peerConnection.ConnectionStateChange -= this.OnConnectionStateChange;
            this._peerConnection.Description -= this.OnDescription;
            this._peerConnection.IceCandidate -= this.OnIceCandidate;
            this._peerConnection.AudioReceived -= this.OnAudioReceived;
            this._peerConnection.VideoReceived -= this.OnVideoReceived;

            lock (this._statsLock) {
                this._peerConnection.Dispose();
            }
        }

        /// <summary>
        /// Terminate and Close both call CloseConnection only; neither one disposes the native
        /// object, so Dispose still has to be called to release it.
        /// </summary>
        public void Terminate() {
            this._peerConnection.CloseConnection();
        }

        public void Close() {
            this._peerConnection.CloseConnection();
        }

        public void CreateOffer(bool addAudio, bool addVideo) {
            this._peerConnection.CreateOffer(addAudio, addVideo);
        }

        public void RequestVideoKeyFrame() {
        }

        public void SendAudio(short[] data) {
            this._peerConnection.SendAudio(data);
        }

        public void SendAudio(byte[] data) {
            this._peerConnection.SendAudio(data);
        }

        public void SendI420Video(IntPtr data, int dataSize, int width, int height, int stride) {
            // NowMicros is read at send time, so each frame reaches the native side with a
            // microsecond timestamp taken from Stopwatch.
            this._peerConnection.SendI420Video(data, dataSize, width, height, stride, NowMicros());
            this.LastVideoTx = DateTime.Now;
        }

        public void SendNV12Video(IntPtr data, int dataSize, int width, int height, int stride) {
            this._peerConnection.SendNV12Video(data, dataSize, width, height, stride, NowMicros());
            this.LastVideoTx = DateTime.Now;
        }

        public void SendI422Video(IntPtr data, int dataSize, int width, int height, int stride) {
            this._peerConnection.SendI422Video(data, dataSize, width, height, stride, NowMicros());
            this.LastVideoTx = DateTime.Now;
        }

        public void SendUYVYVideo(IntPtr data, int dataSize, int width, int height, int stride) {
            this._peerConnection.SendUYVYVideo(data, dataSize, width, height, stride, NowMicros());
            this.LastVideoTx = DateTime.Now;
        }

        public void SetDescription(string type, string sdp) {
            DescriptionEventArgs args = new DescriptionEventArgs() {
                Type = type,
                Sdp = sdp
            };
            this._peerConnection.SetDescription(args);
        }

        public void SetIceCandidate(string sdpMId, int sdpMLineIndex, string sdp) {
            IceCandidateEventArgs args = new IceCandidateEventArgs() {
                SdpMid = sdpMId,
                SdpMLineIndex = sdpMLineIndex,
                Sdp = sdp
            };
            this._peerConnection.SetIceCandidate(args);
        }

        /// <summary>
        /// Returns the snapshot from the last timer tick rather than a fresh query, and keeps its
        /// initial value until the first tick after Connected.
        /// </summary>
        public WebRtcStats GetStats() {
            return this._stats;
        }

        public void SetScaleDownSendVideo(bool set) {
            this._peerConnection.ScaleDownSendVideo(set);
        }

        public void SetScaleDownReceivedVideo(bool set) {
            this._peerConnection.ScaleDownReceivedVideo(set);
        }

        public void SetVideoReceiveFormat(VideoFormatType format) {
            this._peerConnection.SetVideoReceiveFormat(format);
        }

        public int GetMaxVideoBufferSize() {
            return this._peerConnection.GetMaxVideoBufferSize();
        }

        private bool IsValidTurnServerConfig(TurnServerConfig config) {
            return !string.IsNullOrEmpty(config.TurnServerUrl)
                && !string.IsNullOrEmpty(config.Username)
                && !string.IsNullOrEmpty(config.Password);
        }

        /// <summary>
        /// Copies only the settings that are present: the STUN URL when it is non-empty, the ports
        /// when rtpPortConfig is non-null, and the bitrate in every case.
        /// </summary>
        private void ApplyConfiguration(StunServerConfig stunServerConfig = null, TurnServerConfig[] turnServersConfig = null,
                                       RtpPortConfig rtpPortConfig = null, int maxReceiveVideoBitrateInKbits = 0) {
            PeerConnectionConfig config = new PeerConnectionConfig();

            if (!string.IsNullOrEmpty(stunServerConfig?.StunServerUrl)) {
                config.StunUrl = stunServerConfig.StunServerUrl;
            }

            // At most the first three TURN entries are read, each into its own fixed slot and each
            // validated on its own. For example, [invalid, valid] fills only Turn2 and leaves
            // Turn1 unset, and any fourth entry is ignored.
            if (turnServersConfig != null) {
                if (turnServersConfig.Length > 0 && this.IsValidTurnServerConfig(turnServersConfig[0])) {
                    config.Turn1Url = turnServersConfig[0].TurnServerUrl;
                    config.Turn1Username = turnServersConfig[0].Username;
                    config.Turn1Password = turnServersConfig[0].Password;
                }
                if (turnServersConfig.Length > 1 && this.IsValidTurnServerConfig(turnServersConfig[1])) {
                    config.Turn2Url = turnServersConfig[1].TurnServerUrl;
                    config.Turn2Username = turnServersConfig[1].Username;
                    config.Turn2Password = turnServersConfig[1].Password;
                }
                if (turnServersConfig.Length > 2 && this.IsValidTurnServerConfig(turnServersConfig[2])) {
                    config.Turn3Url = turnServersConfig[2].TurnServerUrl;
                    config.Turn3Username = turnServersConfig[2].Username;
                    config.Turn3Password = turnServersConfig[2].Password;
                }
            }

            if (rtpPortConfig != null) {
                config.MinPort = rtpPortConfig.MinPort;
                config.MaxPort = rtpPortConfig.MaxPort;
            }

            config.MaxVideoReceiveBitrateInKbits = maxReceiveVideoBitrateInKbits;

            this._peerConnection.SetConfiguration(config);
        }

        /// <summary>
        /// ConnectionStateChanged is raised for every state, ahead of Connected or Disconnected. On
        /// Connected, stopping and then starting the timer restarts its 500 ms interval from zero,
        /// and this also happens on a repeated Connected.
        /// </summary>
        private void OnConnectionStateChange(object sender, ConnectionState e) {
            this.ConnectionStateChanged?.Invoke(e);
            if (e == ConnectionState.Connected) {
                this._statsTimer.Stop();
                this._statsTimer.Start();
                this.Connected?.Invoke();
            }
            else if (e == ConnectionState.Disconnected || e == ConnectionState.Closed) {
                // Both Disconnected and Closed raise Disconnected, but only Closed stops the
                // timer, so stats polling continues while the state is Disconnected.
                if (e == ConnectionState.Closed) {
                    this._statsTimer.Stop();
                }
                this.Disconnected?.Invoke();
            }
        }

        private void OnDescription(object sender, DescriptionEventArgs e) {
            this.Description?.Invoke(e.Type, e.Sdp);
        }

        private void OnIceCandidate(object sender, IceCandidateEventArgs e) {
            this.IceCandidate?.Invoke(e.SdpMid, e.SdpMLineIndex, e.Sdp);
        }

        private void OnAudioReceived(object sender, AudioEventArgs e) {
            this.AudioReceived?.Invoke(e.Data);
        }

        /// <summary>
        /// Copies the native frame's fields into the shared buffer. DataPtr takes the native
        /// pointer, not a copy of the pixels, and the next frame overwrites every field.
        /// </summary>
        private void OnVideoReceived(object sender, VideoEventArgs e) {
            this._videoReceiveBuffer.Width = e.Frame.Width;
            this._videoReceiveBuffer.Height = e.Frame.Height;
            this._videoReceiveBuffer.DataPtr = e.Frame.Data;
            this._videoReceiveBuffer.DataSize = e.Frame.Size;
            this._videoReceiveBuffer.TimeStamp = e.Frame.Timestamp;
            this._videoReceiveBuffer.Format = e.Frame.Format;
            // Fps comes from the latest timer snapshot, not from this frame.
            this._videoReceiveBuffer.Fps = this._stats.InboundVideoStats.FramesPerSecond;
            this.VideoReceived?.Invoke(this._videoReceiveBuffer);
        }

        private void OnStatsTimerElapsed(object sender, ElapsedEventArgs e) {
            // The disposed check and the native call run under the same lock that guards the
            // native Dispose, so no stats call overlaps or follows it.
            lock (this._statsLock) {
                if (Volatile.Read(ref this._disposed) == 0) {
                    this._stats = this._peerConnection.GetStats();
                }
            }
        }
    }

    namespace Models {
        /// <summary>
        /// Frame description handed to VideoReceived handlers: Fps is filled from stats and the
        /// other fields from the native frame.
        /// </summary>
        public class VideoFrameBuffer {
            public int Width { get; set; }
            public int Height { get; set; }
            public IntPtr DataPtr { get; set; }
            public int DataSize { get; set; }
            public long TimeStamp { get; set; }
            public VideoFormatType Format { get; set; }
            public double Fps { get; set; }
        }
    }
}
