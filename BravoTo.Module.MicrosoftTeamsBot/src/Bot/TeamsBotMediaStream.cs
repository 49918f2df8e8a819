/*
 * Connects one call's local media session with the rest of the program. The constructor attaches
 * handlers to the audio socket and to each distinct video and VBSS socket. Dispose detaches the
 * same set and then disposes the metrics collector. Inbound audio is copied into managed sample
 * arrays, and inbound video is passed on as a native pointer. Outbound frames are copied into
 * unmanaged buffers and sent only while the matching send-status flag, set from the sockets'
 * status events, is active. Subscriptions and key frame requests find their socket by media type
 * and socket id.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using BravoTo.Module.MicrosoftTeamsBot.Models;
using Microsoft.Graph.Communications.Calls.Media;
using Microsoft.Skype.Bots.Media;
using Serilog;

namespace BravoTo.Module.MicrosoftTeamsBot.Bot
{
    /// <summary>
    /// Media of one call on the sockets of its local media session: 16 kHz mono PCM in and out,
    /// NV12 video in, NV12/YUY2 video out, video subscriptions and key frames. Quality figures are
    /// the snapshots of a MetricsCollector on the same sockets.
    /// </summary>
    public class TeamsBotMediaStream : IDisposable
    {
        private readonly ILocalMediaSession _mediaSession;
        private readonly ILogger _logger;
        /// <summary>
        /// Null when the session has no audio socket; audio events are then never raised, and
        /// SendAudio never sends.
        /// </summary>
        private readonly IAudioSocket _audioSocket;
        private readonly MetricsCollector _metricsCollector;

        /// <summary>
        /// The platform takes buffers only while the send status is active.
        /// </summary>
        private bool _audioSendActive;
        /// <summary>
        /// Set only from send status changes of Video-type sockets; this one flag serves every
        /// video socket.
        /// </summary>
        private bool _videoSendActive;

        public event Action<short[], long> AudioReceived;
        public event Action<VideoReceivedEventArgs> VideoReceived;
        public event Action<int> VideoKeyFrameNeeded;
        public event Action MediaStreamFailure;

        public TeamsBotMediaStream(ILocalMediaSession mediaSession, ILogger logger)
        {
            _mediaSession = mediaSession;
            _logger = logger;
            _audioSocket = mediaSession.AudioSocket;

            if (_audioSocket != null)
            {
                _audioSocket.AudioMediaReceived += this.OnAudioMediaReceived;
                _audioSocket.AudioSendStatusChanged += this.OnAudioSendStatusChanged;
                _audioSocket.MediaStreamFailure += this.OnMediaStreamFailure;
            }

            // The list holds each socket once, so no handler is attached twice, even if the VBSS
            // socket also appears among the video sockets.
            foreach (var videoSocket in this.VideoSockets())
            {
                videoSocket.VideoMediaReceived += this.OnVideoMediaReceived;
                videoSocket.VideoSendStatusChanged += this.OnVideoSendStatusChanged;
                videoSocket.VideoKeyFrameNeeded += this.OnVideoKeyFrameNeeded;
                videoSocket.MediaStreamFailure += this.OnMediaStreamFailure;
            }

            // Gets the session's single VideoSocket property, not the VideoSockets array or the
            // VBSS socket.
            _metricsCollector = new MetricsCollector(_audioSocket, mediaSession.VideoSocket);
        }

        public void Dispose()
        {
            if (_audioSocket != null)
            {
                _audioSocket.AudioMediaReceived -= this.OnAudioMediaReceived;
                _audioSocket.AudioSendStatusChanged -= this.OnAudioSendStatusChanged;
                _audioSocket.MediaStreamFailure -= this.OnMediaStreamFailure;
            }

            // Rebuilds the list from the session, so it detaches the same sockets as long as the
            // session still reports them.
            foreach (var videoSocket in this.VideoSockets())
            {
                videoSocket.VideoMediaReceived -= this.OnVideoMediaReceived;
                videoSocket.VideoSendStatusChanged -= this.OnVideoSendStatusChanged;
                videoSocket.VideoKeyFrameNeeded -= this.OnVideoKeyFrameNeeded;
                videoSocket.MediaStreamFailure -= this.OnMediaStreamFailure;
            }

            _metricsCollector.Dispose();
        }

        /// <summary>
        /// Sends one frame of 16 kHz mono PCM samples.
        /// </summary>
        public void SendAudio(short[] pcm)
        {
            // The flag becomes true only through the audio socket's own status event, so
            // _audioSocket is non-null here; null or empty frames are dropped.
            if (!_audioSendActive || pcm == null || pcm.Length == 0)
                return;

            try
            {
                // DateTime.Now.Ticks counts 100-nanosecond units. A failed send is logged and the
                // frame is dropped without telling the caller.
                _audioSocket.Send(new PcmAudioBuffer(pcm, DateTime.Now.Ticks));
            }
            catch (Exception e)
            {
                _logger.Warning(e, "Send audio to Teams call: {Message}", e.Message);
            }
        }

        /// <summary>
        /// Sends a copy of the frame, so the data needs to stay valid only during this call.
        /// </summary>
        public void SendVideo(IntPtr data, long length, VideoFormat format, long timeStamp, int socketId)
        {
            // Only sockets of MediaType.Video are addressed here; an unknown socket id, a zero
            // pointer, a non-positive length or an inactive send status drops the frame.
            var videoSocket = this.GetVideoSocket(MediaType.Video, socketId);
            if (!_videoSendActive || videoSocket == null || data == IntPtr.Zero || length <= 0)
                return;

            try
            {
                videoSocket.Send(new CopiedVideoBuffer(data, length, format, timeStamp));
            }
            catch (Exception e)
            {
                _logger.Warning(e, "Send video to Teams call: {Message}", e.Message);
            }
        }

        public void RequestKeyFrame(int socketId)
        {
            // An unknown socket id makes this call do nothing.
            this.GetVideoSocket(MediaType.Video, socketId)?.RequestKeyFrame();
        }

        public AudioQualityOfExperienceData GetAudioStats()
        {
            return _metricsCollector.AudioQoE;
        }

        public VideoQualityOfExperienceData GetVideoStats()
        {
            return _metricsCollector.VideoQoE;
        }

        /// <summary>
        /// Receives the video of the media source msi on the socket, in place of what it received
        /// before.
        /// </summary>
        public void SubscribeToVideo(MediaType mediaType, uint msi, VideoResolution resolution, int socketId)
        {
            // An unknown socket id, or a missing VBSS socket, ends the call without effect.
            var videoSocket = this.GetVideoSocket(mediaType, socketId);
            if (videoSocket == null)
                return;

            _logger.Debug("Subscribe to video {Msi} with {Resolution} on socket {SocketId}.", msi, resolution, socketId);
            videoSocket.Subscribe(resolution, msi);
        }

        public void UnsubscribeFromVideo(MediaType mediaType, int socketId)
        {
            var videoSocket = this.GetVideoSocket(mediaType, socketId);
            if (videoSocket == null)
                return;

            _logger.Debug("Unsubscribe from video on socket {SocketId}.", socketId);
            videoSocket.Unsubscribe();
        }

        private IVideoSocket[] VideoSockets()
        {
            // A null VideoSockets array counts as empty; the VBSS socket is appended, nulls are
            // removed and duplicates are collapsed.
            return (_mediaSession.VideoSockets ?? Array.Empty<IVideoSocket>())
                .Append(_mediaSession.VbssSocket)
                .Where(s => s != null)
                .Distinct()
                .ToArray();
        }

        private IVideoSocket GetVideoSocket(MediaType mediaType, int socketId)
        {
            // For VBSS the socket id is ignored, because the session has a single VBSS socket.
            if (mediaType == MediaType.Vbss)
                return _mediaSession.VbssSocket;

            // Null when the array is null or no socket has that id.
            return _mediaSession.VideoSockets?.FirstOrDefault(s => s.SocketId == socketId);
        }

        private void OnAudioMediaReceived(object sender, AudioMediaReceivedEventArgs e)
        {
            // Received buffers belong to the platform until disposed; the samples are copied out.
            using (var buffer = e.Buffer)
            {
                // The buffer length is in bytes, so a 640-byte buffer gives 320 samples; an odd
                // trailing byte would be left out.
                var pcm = new short[buffer.Length / sizeof(short)];
                Marshal.Copy(buffer.Data, pcm, 0, pcm.Length);
                // A new array is made for every buffer, so handlers may keep it after the event.
                this.AudioReceived?.Invoke(pcm, buffer.Timestamp);
            }
        }

        private void OnAudioSendStatusChanged(object sender, AudioSendStatusChangedEventArgs e)
        {
            _logger.Debug("Audio send status of Teams call changed to {Status}.", e.MediaSendStatus);
            // Any status other than Active stops sending.
            _audioSendActive = e.MediaSendStatus == MediaSendStatus.Active;
        }

        private void OnVideoMediaReceived(object sender, VideoMediaReceivedEventArgs e)
        {
            // The frame is valid only during the event; handlers copy what they keep.
            using (var buffer = e.Buffer)
            {
                this.VideoReceived?.Invoke(new VideoReceivedEventArgs
                {
                    MediaSourceId = buffer.MediaSourceId,
                    SocketId = e.SocketId,
                    Width = buffer.VideoFormat.Width,
                    Height = buffer.VideoFormat.Height,
                    Stride = buffer.Stride,
                    Data = buffer.Data,
                    DataLength = buffer.Length,
                    TimeStamp = buffer.Timestamp
                });
            }
        }

        private void OnVideoSendStatusChanged(object sender, VideoSendStatusChangedEventArgs e)
        {
            // Status changes of VBSS sockets are ignored.
            if (e.MediaType != MediaType.Video)
                return;

            _logger.Debug("Video send status of Teams call changed to {Status}.", e.MediaSendStatus);
            _videoSendActive = e.MediaSendStatus == MediaSendStatus.Active;
        }

        private void OnVideoKeyFrameNeeded(object sender, VideoKeyFrameNeededEventArgs e)
        {
            // Only the socket id is passed on.
            this.VideoKeyFrameNeeded?.Invoke(e.SocketId);
        }

        private void OnMediaStreamFailure(object sender, MediaStreamFailureEventArgs e)
        {
            this.MediaStreamFailure?.Invoke();
        }

        /// <summary>
        /// Sent audio; the platform disposes it once sent, which frees the copy of the samples.
        /// </summary>
        private class PcmAudioBuffer : AudioMediaBuffer
        {
            public PcmAudioBuffer(short[] pcm, long timeStamp)
            {
                // Length counts bytes: 320 samples make 640.
                Length = pcm.Length * sizeof(short);
                // Freed in Dispose, which then zeroes Data so that a second Dispose frees nothing.
                Data = Marshal.AllocHGlobal((int)Length);
                Marshal.Copy(pcm, 0, Data, pcm.Length);
                // The format is fixed at 16 kHz PCM, whatever rate the samples were produced at.
                AudioFormat = AudioFormat.Pcm16K;
                Timestamp = timeStamp;
            }

            protected override void Dispose(bool disposing)
            {
                if (Data != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(Data);
                    Data = IntPtr.Zero;
                }
            }
        }

        /// <summary>
        /// Sent video; the platform disposes it once sent, which frees the copy of the frame.
        /// </summary>
        private class CopiedVideoBuffer : VideoMediaBuffer
        {
            public CopiedVideoBuffer(IntPtr data, long length, VideoFormat format, long timeStamp)
            {
                // The IntPtr overload takes the full 64-bit length.
                Data = Marshal.AllocHGlobal((IntPtr)length);
                unsafe
                {
                    Buffer.MemoryCopy((void*)data, (void*)Data, length, length);
                }
                Length = length;
                VideoFormat = format;
                // For the stride set next, a frame 1280 pixels wide gives 1280 bytes per row in
                // NV12 and 2560 in YUY2.
                OriginalVideoFormat = format;
                // NV12 rows hold one byte per pixel (chroma follows in half-height rows), YUY2 two.
                Stride = format.VideoColorFormat == VideoColorFormat.Yuy2 ? format.Width * 2 : format.Width;
                Timestamp = timeStamp;
            }

            /// <summary>
            /// Frees the frame copy the same way the audio buffer frees its samples.
            /// </summary>
            protected override void Dispose(bool disposing)
            {
                if (Data != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(Data);
                    Data = IntPtr.Zero;
                }
            }
        }
    }
}
