using Serilog;
using System;
using NewTek;
using System.Text.RegularExpressions;
using BravoTo.Module.Ndi.Models;
using BravoTo.Module.NDI.CompressedSender;
using BravoTo.Module.NDI.Models;
using BravoTo.Module.NDI.Utilities;
using System.Runtime.InteropServices;
using BravoTo.Module.NDI.Helpers;
using BravoTo.Module.NDI.UncompressedSender;

namespace BravoTo.Module.NDI
{
    /// <summary>
    /// NDIAdvancedSender works with sending H264 and uncompressed frames.
    /// </summary>
    public class NDIAdvancedSender : IDisposable
    {
        /// <summary>
        /// Raised after a H.264 send when the helper reports that a key frame is needed.
        /// </summary>
        public event Action KeyFrameRequired;

        private readonly ILogger _logger;

        private readonly int _audioPcmSendBufferSize;

        private readonly Audio16BitPCMData _audioPcmBuffer;

        private readonly H264SenderHelper _h264SenderHelper;

        private IntPtr _sendInstancePtr = IntPtr.Zero;

        /// <summary>
        /// Get sent instance pointer.
        /// </summary>
        public IntPtr SendInstancePtr
        {
            get => _sendInstancePtr;
        }

        /// <summary>
        /// NDI.NET sender class constructor to create instance with tags.
        /// </summary>
        /// <param name="sourceName">Source name.</param>
        /// <exception cref="ArgumentNullException">Throw if <paramref name="sourceName"/> is null or empty.</exception>
        /// <exception cref="InvalidOperationException">Throw if the send instance cannot be created.</exception>
        public NDIAdvancedSender(string sourceName, ILogger logger, bool clockVideo = false, bool clockAudio = false)
        {
            _logger = logger;

            _h264SenderHelper = new H264SenderHelper(_logger);

            // 960 bytes hold at most 480 16-bit samples across all channels, e.g. 10 ms of mono 48
            // kHz audio or 5 ms of stereo.
            _audioPcmSendBufferSize = 960;

            _audioPcmBuffer = new Audio16BitPCMData()
            {
                Data = Marshal.AllocHGlobal(_audioPcmSendBufferSize)
            };

            // A null name throws from Regex.Replace; a name with no allowed characters becomes a
            // random default name.
            sourceName = CreateSourceName(sourceName);

            if (string.IsNullOrEmpty(sourceName))
            {
                throw new ArgumentNullException("Source name can not be null of empty.", sourceName);
            }

            // A zero pointer from the library becomes an exception, so no sender exists without a
            // native instance.
            _sendInstancePtr = CreateSendInstance(sourceName, clockVideo, clockAudio);

            if (_sendInstancePtr == IntPtr.Zero)
            {
                throw new InvalidOperationException("Failed to create NDI send instance.");
            }
        }

        /// <summary>
        /// Dispose all allocated objects.
        /// </summary>
        public void Dispose()
        {
            // Frees the PCM buffer allocated in the constructor before the native send instance is
            // destroyed.
            Marshal.FreeHGlobal(_audioPcmBuffer.Data);
            _audioPcmBuffer.Data = IntPtr.Zero;

            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// NDIAdvancedSender destructor.
        /// </summary>
        ~NDIAdvancedSender()
        {
            Dispose(false);
        }

        /// <summary>
        /// Resetting the pointer keeps a repeated call from destroying the native instance twice.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing && _sendInstancePtr != IntPtr.Zero)
            {
                NDIlib.send_destroy(_sendInstancePtr);
                _sendInstancePtr = IntPtr.Zero;
            }
        }

      

        /// <summary>
        /// Send H264 frame.
        /// </summary>
        public void SendH264Frame(byte[] frame, int width, int height, long timeStamp)
        {
            // The key-frame flag is set only when the frame holds an IDR slice NAL unit.
            var isIFrame = H264CodecHelper.ContainsIdrNalUnit(frame);
            var videoData = new H264VideoData
            {
                Data = frame,
                ExtraData = new byte[0],
                Width = width,
                Height = height,
                TimeStamp = timeStamp,
                IsIFrame = isIFrame
            };

            _h264SenderHelper.Send(videoData, _sendInstancePtr, out bool requestKeyFrame);

            if (requestKeyFrame)
            {
                KeyFrameRequired?.Invoke();
            }
        }

        /// <summary>
        /// Send I420 frame.
        /// </summary>
        /// <param name="video">I420 video frame.</param>
        public void SendI420Frame(NdiRawVideoBuffer video)
        {
            SendVideo(video, NDIlib.FourCC_type_e.NDIlib_FourCC_video_type_I420);
        }

        /// <summary>
        /// Send NV12 frame.
        /// </summary>
        /// <param name="video">NV12 video frame.</param>
        public void SendNV12Frame(NdiRawVideoBuffer video)
        {
            SendVideo(video, NDIlib.FourCC_type_e.NDIlib_FourCC_video_type_NV12);
        }

        /// <summary>
        /// Send interleaved 16bit signed PCM.
        /// </summary>
        /// <param name="channelCount">Channel count.</param>
        /// <param name="sampleRate">Sample rate.</param>
        /// <param name="data">Interleaved 16bit signed PCM data.</param>
        public void SendAudio16BitPCM(int channelCount, int sampleRate, short[] data, long timeStamp)
        {
            // data.Length counts 2-byte samples; a packet over 480 samples is dropped whole, not
            // truncated.
            if (data.Length * 2 > _audioPcmSendBufferSize)
            {
                return;
            }

            // All calls write into the one native buffer, so sends must not overlap.
            Marshal.Copy(data, 0, _audioPcmBuffer.Data, data.Length);

            _audioPcmBuffer.SampleCount = data.Length;
            _audioPcmBuffer.ChannelCount = channelCount;
            _audioPcmBuffer.SampleRate = sampleRate;
            _audioPcmBuffer.TimeStamp = timeStamp;
            UncompressedSenderHelper.SendAudio16BitPCM(_audioPcmBuffer, _sendInstancePtr);
        }

        /// <summary>
        /// Get total received clients connected.
        /// </summary>
        public int GetConnectionsCount()
        {
            return NDIlib.send_get_no_connections(SendInstancePtr, 400);
        }

        private string CreateSourceName(string name)
        {
            // Keeps only ASCII letters, digits and spaces, e.g. "Room-1 (A)" becomes "Room1 A".
            string newName = Regex.Replace(name, "[^a-zA-Z0-9 ]", string.Empty); ;

            if (string.IsNullOrEmpty(newName))
            {
                Random random = new Random();
                // Suffix runs from 1 to 9998, since Random.Next excludes the upper bound.
                newName = "DefaultSource" + random.Next(1, 9999).ToString();
            }

            return newName;
        }

        /// <summary>
        /// Declares a fixed 30000/1000 = 30 fps and passes the frame's stride; exceptions from the native
        /// call are swallowed so one failed frame does not reach the caller.
        /// </summary>
        private void SendVideo(NdiRawVideoBuffer video, NDIlib.FourCC_type_e type)
        {
            var uncompressedFrame = new NDIlib.video_frame_v2_t
            {
                xres = video.Width,
                yres = video.Height,
                FourCC = type,
                frame_rate_N = 30000,
                frame_rate_D = 1000,
                picture_aspect_ratio = (float)video.Width / (float)video.Height,
                frame_format_type = NDIlib.frame_format_type_e.frame_format_type_progressive,
                timecode = NDIlib.send_timecode_synthesize,
                p_data = video.Data,
                line_stride_or_data_size_in_bytes = video.Stride,
                p_metadata = IntPtr.Zero
            };

            try
            {
                NDIlib.send_send_video_v2(_sendInstancePtr, ref uncompressedFrame);
            }
            catch
            {
                // Ignore.
            }
        }

        private IntPtr CreateSendInstance(string sourceName, bool clockVideo, bool clockAudio)
        {
            // Appends a NUL so the name ends in one; UTF8Converter then writes another after it.
            if (!sourceName.EndsWith("\0"))
            {
                sourceName += '\0';
            }

            var sourceNamePtr = UTF8Converter.Convert(sourceName);

            var groupsNamePtr = IntPtr.Zero; // Null means use default groups.
            var createSettings = new NDIlib.send_create_t
            {
                p_ndi_name = sourceNamePtr,
                p_groups = groupsNamePtr,
                clock_video = clockVideo,
                clock_audio = clockAudio
            };

            var ptr = NDIlib.send_create(ref createSettings);
            // The name buffer is freed once send_create returns, so nothing may read it
            // afterwards.
            Marshal.FreeHGlobal(sourceNamePtr);

            return ptr;
        }
    }
}
