/*
 * Wraps one native WebRTC peer connection, addressed by a random 20-letter id, and exposes its
 * signalling, media and stats as .NET methods and events. The constructor builds five callback
 * delegates, keeps them alive with GCHandles and registers them through CreateConnection. Native
 * code then calls those delegates, and each one brackets its work with EnterCallback and
 * ExitCallback so Dispose can wait for calls in flight. Outgoing calls go straight to WebRtcLib,
 * except signalling and close requests, which run on pool threads. Teardown runs once: drain
 * callbacks, wait for a pending close, dispose the native connection, then free the handles and
 * the audio buffer.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using WebRtcNativeSharp.Models;
using WebRtcNativeSharp.Pinvoke;

namespace WebRtcNativeSharp
{
    public class PeerConnection : IDisposable
    {
        /// <summary>
        /// Used only to compute _maxVideoBufferSize, which GetMaxVideoBufferSize reports.
        /// </summary>
        private const int MAX_VIDEO_WIDTH = 1920;
        private const int MAX_VIDEO_HEIGHT = 1080;
        /// <summary>
        /// Bytes per SendAudio call: 480 16-bit mono samples, which at 48000 Hz is 10 ms of audio
        /// (480 / 48000 = 0.01 s).
        /// </summary>
        private const int AUDIO_SEND_BUFFER_SIZE = 960;
        /// <summary>
        /// 48000 × 200 / 1000 = 9600 samples; OnAudio ignores any native buffer larger than this
        /// instead of growing the reusable array past it.
        /// </summary>
        private const int MAX_AUDIO_RECEIVE_SAMPLES = 48000 * 200 / 1000; // 200ms @ 48k

        /// <summary>
        /// Random 20-letter key that every WebRtcLib call passes so native code can find this
        /// connection.
        /// </summary>
        private readonly string _id;

        // These are reused across callbacks - safe because:
        // - Users must process/copy data synchronously in their event handlers
        private readonly AudioEventArgs _audioReceiveEventArgs;
        private readonly VideoEventArgs _videoReceiveEventArgs;

        /// <summary>
        /// The delegates are held here and also by _callbackHandles so the GC can't collect them
        /// while native code holds their function pointers; a collected delegate would make the
        /// next native callback fail.
        /// </summary>
        private readonly WebRtcLib.ConnectionStateCallback _connectionStateCallback;
        private readonly WebRtcLib.DescriptionCallback _descriptionCallback;
        private readonly WebRtcLib.IceCandidateCallback _iceCandidateCallback;
        private readonly WebRtcLib.AudioCallback _audioCallback;
        private readonly WebRtcLib.VideoCallback _videoCallback;
        private readonly int _maxVideoBufferSize;
        /// <summary>
        /// Unmanaged staging buffer of AUDIO_SEND_BUFFER_SIZE bytes; SendAudio copies into it
        /// before passing its address to native code, and Dispose resets it to IntPtr.Zero after
        /// freeing it.
        /// </summary>
        private IntPtr _audioSendBufferPtr;
        /// <summary>
        /// Serializes SendAudio's copy-and-send against Dispose freeing the buffer, so the memory
        /// can't be released between the copy and the native call.
        /// </summary>
        private readonly object _audioSendBufferPtrLock = new object();
        private GCHandle[] _callbackHandles;
        /// <summary>
        /// Read by most public methods and by EnterCallback; Dispose sets it before any teardown
        /// step so new work bails out early.
        /// </summary>
        private volatile bool _disposed;

        // 0 = not disposed, 1 = claimed by the (first) Dispose caller.
        // Interlocked.Exchange on this guarantees only one thread proceeds
        // into teardown, eliminating the TOCTOU window between checking
        // _disposed and executing teardown.
        private int _disposeClaimed;
        /// <summary>
        /// Latest close request from CloseConnection; Dispose waits on it for up to CLOSE_WAIT_MS
        /// before disposing the native connection.
        /// </summary>
        private Task _closeTask;
        private const int CLOSE_WAIT_MS = 5000;

        // Set by Dispose if the native connection never signals closed within CLOSE_WAIT_MS.
        // The native PeerConnection still references our delegates, so we must keep them
        // pinned and back off from DisposeConnection. Process restart is safest.
        private static volatile bool _hasLeakedConnection;

        /// <summary>
        /// Static, so once any instance leaks this reads true for every instance; nothing here
        /// resets it.
        /// </summary>
        public static bool HasLeakedConnection => _hasLeakedConnection;

        // Guards against teardown while a native->managed callback is mid-flight.
        private int _activeCallbacks;

        /// <summary>
        /// ConnectionStateChange, Description and IceCandidate are raised on pool threads, while
        /// AudioReceived and VideoReceived run synchronously on whatever thread native code calls
        /// back on.
        /// </summary>
        public event EventHandler<ConnectionState> ConnectionStateChange;
        public event EventHandler<DescriptionEventArgs> Description;
        public event EventHandler<IceCandidateEventArgs> IceCandidate;
        public event EventHandler<AudioEventArgs> AudioReceived;
        public event EventHandler<VideoEventArgs> VideoReceived;

        /// <summary>
        /// Receive args, delegates, audio buffer and GC handles all exist before CreateConnection,
        /// so they are ready for any callback native code makes once it has the delegates.
        /// </summary>
        public PeerConnection()
        {
            _id = RandomStringGenerator.NextString(20);

            // Starts at 480 samples, one 10 ms frame at 48 kHz mono; OnAudio replaces it with a
            // larger array when a callback brings more samples.
            _audioReceiveEventArgs = new AudioEventArgs
            {
                Data = new short[480]
            };

            _videoReceiveEventArgs = new VideoEventArgs();

            _connectionStateCallback = OnConnectionStateChange;
            _descriptionCallback = OnDescription;
            _iceCandidateCallback = OnIceCandidate;
            _audioCallback = OnAudio;
            _videoCallback = OnVideo;

            // AllocHGlobal memory is invisible to the GC; Dispose frees it, except when it returns
            // early after a close timeout.
            _audioSendBufferPtr = Marshal.AllocHGlobal(AUDIO_SEND_BUFFER_SIZE);
            _maxVideoBufferSize = I420DataSize(MAX_VIDEO_HEIGHT, MAX_VIDEO_WIDTH, MAX_VIDEO_HEIGHT, MAX_VIDEO_HEIGHT);

            _callbackHandles = new[]
            {
                GCHandle.Alloc(_connectionStateCallback),
                GCHandle.Alloc(_descriptionCallback),
                GCHandle.Alloc(_iceCandidateCallback),
                GCHandle.Alloc(_audioCallback),
                GCHandle.Alloc(_videoCallback)
            };

            WebRtcLib.CreateConnection(_id,
                _connectionStateCallback,
                _descriptionCallback,
                _iceCandidateCallback,
                _audioCallback,
                _videoCallback);
        }

        public void SetConfiguration(PeerConnectionConfig config)
        {
            if (_disposed)
            {
                return;
            }
            WebRtcLib.SetConfiguration(_id, ref config);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Finalizer path: Dispose(false) skips the drain, the close wait and DisposeConnection,
        /// and only frees the GC handles and the audio buffer.
        /// </summary>
        ~PeerConnection()
        {
            Dispose(false);
        }

        /// <summary>
        /// The body runs at most once: the first caller wins _disposeClaimed, and any later call,
        /// including the finalizer, returns immediately.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (Interlocked.Exchange(ref _disposeClaimed, 1) != 0)
            {
                return;
            }

            // Set right after claiming, so EnterCallback and the public methods stop admitting new
            // work before the drain begins.
            _disposed = true;

            if (disposing)
            {
                // Wait for any in-flight native->managed callbacks to drain.
                // After this point no new callbacks can enter (EnterCallback
                // sees _disposed), so _activeCallbacks is monotonically
                // non-increasing until it reaches 0. The 2s cap is a safety
                // net for the case where some native thread is holding a
                // delegate alive without ever firing it (shouldn't happen,
                // but we'd rather leak than hang).
                var drain = Stopwatch.StartNew();
                // Example: a callback that entered just before _disposed was set holds
                // _activeCallbacks at 1, and this loop sleeps in 1 ms steps until that callback
                // exits or 2000 ms pass.
                while (Volatile.Read(ref _activeCallbacks) > 0 &&
                       drain.ElapsedMilliseconds < 2000)
                {
                    Thread.Sleep(1);
                }

                // Only a CloseConnection made before this point is waited on; without one, the
                // native connection is disposed straight away.
                var closeTask = Volatile.Read(ref _closeTask);
                if (closeTask != null)
                {
                    bool closed;
                    // A close task that threw has still finished, so its AggregateException counts
                    // as closed.
                    try { closed = closeTask.Wait(CLOSE_WAIT_MS); }
                    catch (AggregateException) { closed = true; }

                    if (!closed)
                    {
                        // Never call DisposeConnection on a connection whose
                        // close hasn't finished — leak it instead. The
                        // delegates and buffers stay alive, so native code
                        // can still safely call them.
                        _hasLeakedConnection = true;
                        // Dispose() still calls GC.SuppressFinalize after this, and
                        // _disposeClaimed is already set, so nothing frees these handles or the
                        // buffer later.
                        return;
                    }
                }

                // Reached only after the drain ended and any pending close finished.
                WebRtcLib.DisposeConnection(_id);
            }

            // Freeing the handles lets the GC collect the delegates, which is why this comes after
            // DisposeConnection on the disposing path.
            if (_callbackHandles != null)
            {
                foreach (var handle in _callbackHandles)
                {
                    if (handle.IsAllocated)
                    {
                        handle.Free();
                    }
                }
                _callbackHandles = null;
            }

            // A SendAudio already inside this lock finishes its copy and native call first; later
            // SendAudio calls see IntPtr.Zero and return.
            lock (_audioSendBufferPtrLock)
            {
                if (_audioSendBufferPtr != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(_audioSendBufferPtr);
                    _audioSendBufferPtr = IntPtr.Zero;
                }
            }
        }

        /// <summary>
        /// A true result obliges the caller to call ExitCallback exactly once, which each callback
        /// does in a finally block.
        /// </summary>
        private bool EnterCallback()
        {
            if (_disposed) return false;
            Interlocked.Increment(ref _activeCallbacks);
            // Re-check after increment: prevents a race where Dispose set
            // _disposed between our read and our increment and already
            // saturated the wait loop before we committed.
            if (_disposed)
            {
                Interlocked.Decrement(ref _activeCallbacks);
                return false;
            }
            return true;
        }

        private void ExitCallback()
        {
            Interlocked.Decrement(ref _activeCallbacks);
        }

        /// <summary>
        /// The native call runs later on a pool thread, so this returns before it happens; the task
        /// rechecks _disposed in case Dispose ran in between.
        /// </summary>
        public void CreateOffer(bool addAudio = true, bool addVideo = true)
        {
            if (_disposed) return;
            Task.Run(() => { if (!_disposed) WebRtcLib.CreateOffer(_id, addAudio, addVideo); });
        }

        /// <summary>
        /// Type and Sdp are read when the task runs, not at this call, so changing the description
        /// object afterwards changes what is sent.
        /// </summary>
        public void SetDescription(DescriptionEventArgs description)
        {
            if (_disposed) return;
            Task.Run(() => { if (!_disposed) WebRtcLib.SetDescription(_id, description.Type, description.Sdp); });
        }

        /// <summary>
        /// Same deferred pattern: SdpMid, SdpMLineIndex and Sdp are read from iceCandidate only
        /// when the task runs.
        /// </summary>
        public void SetIceCandidate(IceCandidateEventArgs iceCandidate)
        {
            if (_disposed) return;
            Task.Run(() => { if (!_disposed) WebRtcLib.SetIceCandidate(_id, iceCandidate.SdpMid, iceCandidate.SdpMLineIndex, iceCandidate.Sdp); });
        }

        /// <summary>
        /// Accepts exactly 960 bytes and silently drops any other length; the native call is told
        /// 16 bits, 48000 Hz, 1 channel and 480 frames, which matches that size.
        /// </summary>
        public void SendAudio(byte[] data)
        {
            if (_disposed || data.Length != AUDIO_SEND_BUFFER_SIZE)
            {
                return;
            }

            lock (_audioSendBufferPtrLock)
            {
                if (_audioSendBufferPtr == IntPtr.Zero) return;
                Marshal.Copy(data, 0, _audioSendBufferPtr, AUDIO_SEND_BUFFER_SIZE);
                WebRtcLib.SendAudio(_id, _audioSendBufferPtr, 16, 48000, 1, 480);
            }
        }

        /// <summary>
        /// Accepts exactly 480 samples (480 × 2 = 960 bytes); Marshal.Copy counts shorts, so
        /// copying data.Length fills the 960-byte buffer.
        /// </summary>
        public void SendAudio(short[] data)
        {
            if (_disposed || data.Length * 2 != AUDIO_SEND_BUFFER_SIZE)
            {
                return;
            }

            lock (_audioSendBufferPtrLock)
            {
                if (_audioSendBufferPtr == IntPtr.Zero) return;
                Marshal.Copy(data, 0, _audioSendBufferPtr, data.Length);
                WebRtcLib.SendAudio(_id, _audioSendBufferPtr, 16, 48000, 1, 480);
            }
        }

        /// <summary>
        /// Passes the caller's pointer directly to native code; no managed copy is made, so the
        /// caller owns that memory.
        /// </summary>
        internal void SendVideo(IntPtr data, int dataSize, int width, int height, int stride,
            VideoFormatType format, long timestampUs = 0)
        {
            if (_disposed)
            {
                return;
            }
            WebRtcLib.SendVideo(_id, data, dataSize, width, height, stride, format, timestampUs);
        }

        /// <summary>
        /// Each Send…Video method is SendVideo with the format fixed.
        /// </summary>
        public void SendI420Video(IntPtr data, int dataSize, int width, int height, int stride,
            long timestampUs = 0)
        {
            if (_disposed) return;
            WebRtcLib.SendVideo(_id, data, dataSize, width, height, stride, VideoFormatType.I420, timestampUs);
        }

        public void SendNV12Video(IntPtr data, int dataSize, int width, int height, int stride,
            long timestampUs = 0)
        {
            if (_disposed) return;
            WebRtcLib.SendVideo(_id, data, dataSize, width, height, stride, VideoFormatType.NV12, timestampUs);
        }

        public void SendI422Video(IntPtr data, int dataSize, int width, int height, int stride,
            long timestampUs = 0)
        {
            if (_disposed) return;
            WebRtcLib.SendVideo(_id, data, dataSize, width, height, stride, VideoFormatType.I422, timestampUs);
        }

        public void SendUYVYVideo(IntPtr data, int dataSize, int width, int height, int stride,
            long timestampUs = 0)
        {
            if (_disposed) return;
            WebRtcLib.SendVideo(_id, data, dataSize, width, height, stride, VideoFormatType.UYVY, timestampUs);
        }

        /// <summary>
        /// After dispose this returns default, all zeros; otherwise native code fills four zeroed
        /// structs through ref parameters.
        /// </summary>
        public WebRtcStats GetStats()
        {
            if (_disposed)
            {
                return default;
            }
            InboundAudioStats inboundAudioStats = default;
            InboundVideoStats inboundVideoStats = default;
            OutboundAudioStats outboundAudioStats = default;
            OutboundVideoStats outboundVideoStats = default;
            WebRtcLib.GetStats(_id,
                ref inboundAudioStats,
                ref inboundVideoStats,
                ref outboundAudioStats,
                ref outboundVideoStats);

            return new WebRtcStats
            {
                InboundAudioStats = inboundAudioStats,
                InboundVideoStats = inboundVideoStats,
                OutboundAudioStats = outboundAudioStats,
                OutboundVideoStats = outboundVideoStats
            };
        }

        public void RequestRefreshFrame()
        {
        }

        public void ScaleDownSendVideo(bool set)
        {
            if (_disposed) return;
            WebRtcLib.ScaleDownSendVideo(_id, set);
        }

        public void ScaleDownReceivedVideo(bool set)
        {
            if (_disposed) return;
            WebRtcLib.ScaleDownReceivedVideo(_id, set);
        }

        public void SetVideoReceiveFormat(VideoFormatType format)
        {
            if (_disposed) return;
            WebRtcLib.SetVideoReceiveFormat(_id, format);
        }

        /// <summary>
        /// The task is stored so Dispose can wait for it; a later call replaces it, so Dispose
        /// waits only on the most recent close.
        /// </summary>
        public void CloseConnection()
        {
            if (_disposed) return;
            Volatile.Write(ref _closeTask, Task.Run(() => { if (!_disposed) WebRtcLib.CloseConnection(_id); }));
        }

        /// <summary>
        /// Still works after dispose, since it only returns the value computed in the constructor.
        /// </summary>
        public int GetMaxVideoBufferSize()
        {
            return _maxVideoBufferSize;
        }

        /// <summary>
        /// Y plane rows plus both chroma planes at half height rounded up. Example: height 1080,
        /// strideY 1920, strideU and strideV 960 gives 1920×1080 + 1920×540 = 3110400; an odd
        /// height of 5 gives 3 chroma rows.
        /// </summary>
        private static int I420DataSize(int height, int strideY, int strideU, int strideV)
        {
            return strideY * height + (strideU + strideV) * ((height + 1) / 2);
        }

        /// <summary>
        /// The handler is only queued here, so ExitCallback runs once it is queued, and the Dispose
        /// drain doesn't wait for the handler itself.
        /// </summary>
        private void OnConnectionStateChange(int connectionState)
        {
            if (!EnterCallback()) return;
            try
            {
                _ = Task.Run(() =>
                {
                    ConnectionStateChange?.Invoke(this, (ConnectionState)connectionState);
                });
            }
            finally
            {
                ExitCallback();
            }
        }

        private void OnDescription(string type, string sdp)
        {
            if (!EnterCallback()) return;
            try
            {
                // Snapshot per-callback: Task.Run can execute late, so a shared
                // args object could be overwritten before the task reads Type/Sdp.
                var eventArgs = new DescriptionEventArgs { Type = type, Sdp = sdp };
                _ = Task.Run(() =>
                {
                    Description?.Invoke(this, eventArgs);
                });
            }
            finally
            {
                ExitCallback();
            }
        }

        private void OnIceCandidate(string sdpMid, int sdpMLineIndex, string sdp)
        {
            if (!EnterCallback()) return;
            try
            {
                // Snapshot per-callback: same reason as OnDescription.
                var eventArgs = new IceCandidateEventArgs
                {
                    SdpMid = sdpMid,
                    SdpMLineIndex = sdpMLineIndex,
                    Sdp = sdp
                };
                _ = Task.Run(() =>
                {
                    IceCandidate?.Invoke(this, eventArgs);
                });
            }
            finally
            {
                ExitCallback();
            }
        }

        /// <summary>
        /// size counts bytes of 16-bit samples, so 960 bytes give audioSize 480; an odd byte count
        /// loses its last byte.
        /// </summary>
        private void OnAudio(IntPtr dataPtr, int size)
        {
            if (!EnterCallback()) return;
            try
            {
            var audioSize = size / 2;
            // Zero or negative sizes, and anything over 9600 samples, are ignored without raising
            // AudioReceived.
            if (audioSize <= 0)
            {
                return;
            }

            if (audioSize > MAX_AUDIO_RECEIVE_SAMPLES)
            {
                return;
            }

            // The array only grows, so after a large callback Data.Length can exceed the samples
            // copied; Size holds the byte count, and Size / 2 is the real sample count.
            if (audioSize > _audioReceiveEventArgs.Data.Length)
            {
                _audioReceiveEventArgs.Data = new short[audioSize];
            }

            Marshal.Copy(dataPtr, _audioReceiveEventArgs.Data, 0, audioSize);
            _audioReceiveEventArgs.Size = size;
            AudioReceived?.Invoke(this, _audioReceiveEventArgs);
            }
            finally
            {
                ExitCallback();
            }
        }

        /// <summary>
        /// The frame arrives by reference and is copied by value into the reused args; Frame.Data
        /// still points at memory that native code supplied.
        /// </summary>
        private void OnVideo(ref VideoFrame frame)
        {
            if (!EnterCallback()) return;
            try
            {
                _videoReceiveEventArgs.Frame = frame;
                VideoReceived?.Invoke(this, _videoReceiveEventArgs);
            }
            finally
            {
                ExitCallback();
            }
        }
    }

    /// <summary>
    /// Builds connection ids from uppercase letters A to Z.
    /// </summary>
    internal static class RandomStringGenerator
    {
        public static string NextString(int length)
        {
            var chars = new char[length];
            for (int i = 0; i < length; i++)
            {
                chars[i] = NextChar();
            }
            return new string(chars);
        }

        public static char NextChar()
        {
            // Next's upper bound is exclusive, so 65..90 covers 'A'..'Z'; 20 letters give 26^20
            // possible ids.
            return (char)_localRnd.Value.Next(65, 91);
        }

        private static Random _globalRnd = new Random();
        /// <summary>
        /// Random is not thread-safe, so each thread gets its own instance, seeded from the shared
        /// _globalRnd under a lock.
        /// </summary>
        private static ThreadLocal<Random> _localRnd = new ThreadLocal<Random>(() =>
        {
            int seed;
            lock (_globalRnd) { seed = _globalRnd.Next(); }
            return new Random(seed);
        });
    }
}
