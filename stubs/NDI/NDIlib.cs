// Stand-in for the functions of the NDI .NET wrapper (NewTek.NDIlib) and the NDI runtime behind it, which
// are not to be had here. It works inside this process only: send_create registers a source by name, a
// finder lists the sources of this process (all of them local), a receiver connected to a source gets
// copies of the video and audio frames that source's sender sends, and send_get_no_connections counts
// those receivers. Video reaches a receiver that asked for recv_color_format_fastest as UYVY, or UYVA for
// BGRA frames, converted (BT.601) as the runtime does; other frames travel as the sender gave them. Discovery needs
// no network here, so find_wait_for_sources reports a change at once and otherwise returns false at once.
// The compressed (H.264) path takes the sender's scatter list; a key frame is asked for from the moment
// a receiver connects until the sender sends one. Compressed frames are not passed on to receivers.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;

namespace NewTek
{
    public static partial class NDIlib
    {
        private const int MaxQueuedFrames = 16;

        private static readonly object _lock = new object();
        private static readonly Dictionary<IntPtr, Sender> _senders = new Dictionary<IntPtr, Sender>();
        private static readonly Dictionary<IntPtr, Receiver> _receivers = new Dictionary<IntPtr, Receiver>();
        private static readonly Dictionary<IntPtr, Finder> _finders = new Dictionary<IntPtr, Finder>();
        private static long _nextHandle;
        private static int _nextPort = 5961;
        private static int _sourcesVersion;

        private class Sender
        {
            public string Name;
            public string Url;
            public bool KeyFrameRequired;
        }

        private class Receiver
        {
            public string SourceName;
            public string SourceUrl;
            public recv_color_format_e ColorFormat;
            public readonly Queue<Frame> Frames = new Queue<Frame>();
            public bool Destroyed;
        }

        private class Finder
        {
            public bool ShowLocalSources;
            public int SeenVersion = -1;
            public IntPtr Sources = IntPtr.Zero;
            public readonly List<IntPtr> Strings = new List<IntPtr>();
        }

        private class Frame
        {
            public frame_type_e Type;
            public video_frame_v2_t Video;
            public audio_frame_v3_t Audio;
        }

        public static IntPtr find_create_v2(ref find_create_t p_create_settings)
        {
            lock (_lock)
            {
                var handle = NewHandle();
                _finders[handle] = new Finder { ShowLocalSources = p_create_settings.show_local_sources };
                return handle;
            }
        }

        public static void find_destroy(IntPtr p_instance)
        {
            lock (_lock)
            {
                if (_finders.Remove(p_instance, out var finder))
                {
                    FreeSources(finder);
                }
            }
        }

        public static bool find_wait_for_sources(IntPtr p_instance, uint timeout_in_ms)
        {
            lock (_lock)
            {
                if (!_finders.TryGetValue(p_instance, out var finder) || finder.SeenVersion == _sourcesVersion)
                {
                    return false;
                }
                finder.SeenVersion = _sourcesVersion;
                return finder.ShowLocalSources;
            }
        }

        /// <summary>
        /// The array stays valid until the next call on this finder or find_destroy.
        /// </summary>
        public static IntPtr find_get_current_sources(IntPtr p_instance, ref uint p_no_sources)
        {
            lock (_lock)
            {
                p_no_sources = 0;
                if (!_finders.TryGetValue(p_instance, out var finder))
                {
                    return IntPtr.Zero;
                }
                FreeSources(finder);
                // Every source here is on this machine, so a finder made with show_local_sources
                // false always lists none, where the real runtime would still list sources on
                // other machines.
                var senders = finder.ShowLocalSources ? new List<Sender>(_senders.Values) : new List<Sender>();
                var size = Marshal.SizeOf<source_t>();
                finder.Sources = Marshal.AllocHGlobal(Math.Max(1, senders.Count) * size);
                for (int i = 0; i < senders.Count; i++)
                {
                    var source = new source_t
                    {
                        p_ndi_name = Marshal.StringToCoTaskMemUTF8(senders[i].Name),
                        p_url_address = Marshal.StringToCoTaskMemUTF8(senders[i].Url)
                    };
                    finder.Strings.Add(source.p_ndi_name);
                    finder.Strings.Add(source.p_url_address);
                    Marshal.StructureToPtr(source, IntPtr.Add(finder.Sources, i * size), false);
                }
                p_no_sources = (uint)senders.Count;
                return finder.Sources;
            }
        }

        public static IntPtr recv_create_v3(ref recv_create_v3_t p_create_settings)
        {
            lock (_lock)
            {
                var handle = NewHandle();
                // bandwidth, allow_video_fields and p_ndi_recv_name are not read, so a receiver
                // asking for low bandwidth still gets every full frame.
                var receiver = new Receiver
                {
                    SourceName = Marshal.PtrToStringUTF8(p_create_settings.source_to_connect_to.p_ndi_name),
                    SourceUrl = Marshal.PtrToStringUTF8(p_create_settings.source_to_connect_to.p_url_address),
                    ColorFormat = p_create_settings.color_format
                };
                _receivers[handle] = receiver;
                foreach (var sender in _senders.Values)
                {
                    if (IsConnected(receiver, sender))
                    {
                        sender.KeyFrameRequired = true;
                    }
                }
                Monitor.PulseAll(_lock);
                return handle;
            }
        }

        public static void recv_destroy(IntPtr p_instance)
        {
            lock (_lock)
            {
                if (_receivers.Remove(p_instance, out var receiver))
                {
                    receiver.Destroyed = true;
                    while (receiver.Frames.Count > 0)
                    {
                        FreeFrame(receiver.Frames.Dequeue());
                    }
                    Monitor.PulseAll(_lock);
                }
            }
        }

        /// <summary>
        /// Waits up to the timeout for the next frame of the connected source; frame_type_none when none came.
        /// </summary>
        public static frame_type_e recv_capture_v3(IntPtr p_instance, ref video_frame_v2_t p_video_data, ref audio_frame_v3_t p_audio_data, ref metadata_frame_t p_metadata, uint timeout_in_ms)
        {
            var deadline = Environment.TickCount64 + timeout_in_ms;
            lock (_lock)
            {
                if (!_receivers.TryGetValue(p_instance, out var receiver))
                {
                    return frame_type_e.frame_type_none;
                }
                while (receiver.Frames.Count == 0 && !receiver.Destroyed)
                {
                    var remaining = deadline - Environment.TickCount64;
                    if (remaining <= 0)
                    {
                        return frame_type_e.frame_type_none;
                    }
                    Monitor.Wait(_lock, (int)remaining);
                }
                if (receiver.Destroyed)
                {
                    return frame_type_e.frame_type_none;
                }
                // Only video and audio frames are ever queued, so p_metadata is never filled and
                // no metadata or status-change frame comes back, as it can from the real runtime.
                var frame = receiver.Frames.Dequeue();
                if (frame.Type == frame_type_e.frame_type_video)
                {
                    p_video_data = frame.Video;
                }
                else
                {
                    p_audio_data = frame.Audio;
                }
                return frame.Type;
            }
        }

        /// <summary>
        /// p_instance is not used; the buffer is freed directly because this stub allocated it with
        /// AllocHGlobal when it copied the sender's frame.
        /// </summary>
        public static void recv_free_video_v2(IntPtr p_instance, ref video_frame_v2_t p_video_data)
        {
            Marshal.FreeHGlobal(p_video_data.p_data);
            p_video_data.p_data = IntPtr.Zero;
        }

        public static void recv_free_audio_v3(IntPtr p_instance, ref audio_frame_v3_t p_audio_data)
        {
            Marshal.FreeHGlobal(p_audio_data.p_data);
            p_audio_data.p_data = IntPtr.Zero;
        }

        public static void recv_free_metadata(IntPtr p_instance, ref metadata_frame_t p_metadata)
        {
            Marshal.FreeHGlobal(p_metadata.p_data);
            p_metadata.p_data = IntPtr.Zero;
        }

        /// <summary>
        /// The source is named "MACHINE (name)", as NDI names sources.
        /// </summary>
        public static IntPtr send_create(ref send_create_t p_create_settings)
        {
            var name = Marshal.PtrToStringUTF8(p_create_settings.p_ndi_name);
            if (string.IsNullOrEmpty(name))
            {
                return IntPtr.Zero;
            }
            lock (_lock)
            {
                var handle = NewHandle();
                var sender = new Sender
                {
                    Name = $"{Environment.MachineName.ToUpperInvariant()} ({name})",
                    Url = $"127.0.0.1:{_nextPort++}"
                };
                foreach (var receiver in _receivers.Values)
                {
                    sender.KeyFrameRequired |= IsConnected(receiver, sender);
                }
                _senders[handle] = sender;
                _sourcesVersion++;
                Monitor.PulseAll(_lock);
                return handle;
            }
        }

        public static void send_destroy(IntPtr p_instance)
        {
            lock (_lock)
            {
                if (_senders.Remove(p_instance))
                {
                    _sourcesVersion++;
                }
            }
        }

        /// <summary>
        /// clock_video and clock_audio are never read, so frames go out as fast as this is called.
        /// The real runtime blocks here to pace the frame rate when clock_video is set.
        /// </summary>
        public static void send_send_video_v2(IntPtr p_instance, ref video_frame_v2_t p_video_data)
        {
            var frame = p_video_data;
            var stride = frame.line_stride_or_data_size_in_bytes;
            if (stride <= 0)
            {
                stride = frame.FourCC == FourCC_type_e.FourCC_type_BGRA ? frame.xres * 4
                    : frame.FourCC == FourCC_type_e.FourCC_type_UYVY || frame.FourCC == FourCC_type_e.FourCC_type_UYVA ? frame.xres * 2
                    : frame.xres;
            }
            var size = stride * frame.yres;
            if (frame.FourCC == FourCC_type_e.NDIlib_FourCC_video_type_I420 || frame.FourCC == FourCC_type_e.NDIlib_FourCC_video_type_NV12)
            {
                size += stride * ((frame.yres + 1) / 2);
            }
            else if (frame.FourCC == FourCC_type_e.FourCC_type_UYVA)
            {
                size += frame.xres * frame.yres;
            }
            frame.line_stride_or_data_size_in_bytes = stride;
            frame.timecode = Now(frame.timecode);
            // A non-zero timestamp from the sender is kept; the real runtime ignores it on send
            // and gives receivers the moment of sending.
            frame.timestamp = frame.timestamp == 0 ? Now(send_timecode_synthesize) : frame.timestamp;
            Deliver(p_instance, receiver =>
            {
                var copy = frame;
                if (receiver.ColorFormat == recv_color_format_e.recv_color_format_fastest && frame.FourCC != FourCC_type_e.FourCC_type_UYVY && frame.FourCC != FourCC_type_e.FourCC_type_UYVA)
                {
                    copy = ToUyvy(frame);
                }
                else
                {
                    copy.p_data = Copy(frame.p_data, size);
                }
                return new Frame { Type = frame_type_e.frame_type_video, Video = copy };
            });
        }

        /// <summary>
        /// Waits up to the timeout for a first receiver; the number of connected receivers.
        /// </summary>
        public static int send_get_no_connections(IntPtr p_instance, uint timeout_in_ms)
        {
            var deadline = Environment.TickCount64 + timeout_in_ms;
            lock (_lock)
            {
                while (true)
                {
                    int count = 0;
                    if (_senders.TryGetValue(p_instance, out var sender))
                    {
                        foreach (var receiver in _receivers.Values)
                        {
                            count += IsConnected(receiver, sender) ? 1 : 0;
                        }
                    }
                    var remaining = deadline - Environment.TickCount64;
                    if (count > 0 || sender == null || remaining <= 0)
                    {
                        return count;
                    }
                    Monitor.Wait(_lock, (int)remaining);
                }
            }
        }

        public static bool send_is_keyframe_required(IntPtr p_instance, ref video_frame_v2_t p_video_data)
        {
            lock (_lock)
            {
                return _senders.TryGetValue(p_instance, out var sender) && sender.KeyFrameRequired;
            }
        }

        /// <summary>
        /// The first block is the compressed_packet_t header; flag 1 marks a key frame.
        /// </summary>
        public static void send_send_video_scatter(IntPtr p_instance, ref video_frame_v2_t p_video_data, ref frame_scatter_t p_data_blocks)
        {
            var header = Marshal.PtrToStructure<compressed_packet_t>(Marshal.ReadIntPtr(p_data_blocks.p_data_blocks));
            lock (_lock)
            {
                if (_senders.TryGetValue(p_instance, out var sender) && (header.flags & 1) != 0)
                {
                    sender.KeyFrameRequired = false;
                }
            }
        }

        /// <summary>
        /// reference_level is ignored and the samples stay 16-bit; the real helper converts them to
        /// float scaled by that level before sending.
        /// </summary>
        public static void util_send_send_audio_interleaved_16s(IntPtr p_instance, ref audio_frame_interleaved_16s_t p_audio_data)
        {
            var audio = new audio_frame_v3_t
            {
                sample_rate = p_audio_data.sample_rate,
                no_channels = p_audio_data.no_channels,
                no_samples = p_audio_data.no_samples,
                timecode = Now(p_audio_data.timecode),
                timestamp = Now(send_timecode_synthesize)
            };
            var data = p_audio_data.p_data;
            Deliver(p_instance, receiver =>
            {
                var copy = audio;
                copy.p_data = Copy(data, audio.no_samples * audio.no_channels * sizeof(short));
                return new Frame { Type = frame_type_e.frame_type_audio, Audio = copy };
            });
        }

        private static void Deliver(IntPtr p_instance, Func<Receiver, Frame> createFrame)
        {
            lock (_lock)
            {
                if (!_senders.TryGetValue(p_instance, out var sender))
                {
                    return;
                }
                foreach (var receiver in _receivers.Values)
                {
                    if (!IsConnected(receiver, sender))
                    {
                        continue;
                    }
                    receiver.Frames.Enqueue(createFrame(receiver));
                    // A receiver that does not keep up loses its oldest frames.
                    if (receiver.Frames.Count > MaxQueuedFrames)
                    {
                        FreeFrame(receiver.Frames.Dequeue());
                    }
                }
                Monitor.PulseAll(_lock);
            }
        }

        private static IntPtr Copy(IntPtr data, int size)
        {
            var copy = Marshal.AllocHGlobal(Math.Max(1, size));
            unsafe
            {
                Buffer.MemoryCopy((void*)data, (void*)copy, size, size);
            }
            return copy;
        }

        /// <summary>
        /// A copy of an I420, NV12 or BGRA frame as UYVY (BT.601, studio range); BGRA becomes UYVA, whose
        /// alpha plane follows the UYVY lines.
        /// </summary>
        private static video_frame_v2_t ToUyvy(video_frame_v2_t frame)
        {
            int width = frame.xres, height = frame.yres, stride = frame.line_stride_or_data_size_in_bytes;
            bool alpha = frame.FourCC == FourCC_type_e.FourCC_type_BGRA;
            var result = frame;
            result.FourCC = alpha ? FourCC_type_e.FourCC_type_UYVA : FourCC_type_e.FourCC_type_UYVY;
            result.line_stride_or_data_size_in_bytes = width * 2;
            result.p_data = Marshal.AllocHGlobal(Math.Max(1, width * height * (alpha ? 3 : 2)));
            unsafe
            {
                byte* src = (byte*)frame.p_data, chroma = src + stride * height, dst = (byte*)result.p_data;
                for (int y = 0; y < height; y++)
                {
                    for (int x = 0; x < width; x++)
                    {
                        int luma, u, v;
                        if (alpha)
                        {
                            byte* p = src + y * stride + x * 4;
                            luma = 16 + ((66 * p[2] + 129 * p[1] + 25 * p[0] + 128) >> 8);
                            u = 128 + ((-38 * p[2] - 74 * p[1] + 112 * p[0] + 128) >> 8);
                            v = 128 + ((112 * p[2] - 94 * p[1] - 18 * p[0] + 128) >> 8);
                            dst[width * height * 2 + y * width + x] = p[3];
                        }
                        else if (frame.FourCC == FourCC_type_e.NDIlib_FourCC_video_type_NV12)
                        {
                            luma = src[y * stride + x];
                            u = chroma[y / 2 * stride + x / 2 * 2];
                            v = chroma[y / 2 * stride + x / 2 * 2 + 1];
                        }
                        else
                        {
                            luma = src[y * stride + x];
                            u = chroma[y / 2 * (stride / 2) + x / 2];
                            v = chroma[stride / 2 * ((height + 1) / 2) + y / 2 * (stride / 2) + x / 2];
                        }
                        // UYVY: U Y0 V Y1 for each pair of pixels.
                        dst[y * width * 2 + x * 2] = (byte)(x % 2 == 0 ? u : v);
                        dst[y * width * 2 + x * 2 + 1] = (byte)luma;
                    }
                }
            }
            return result;
        }

        private static bool IsConnected(Receiver receiver, Sender sender)
        {
            return string.IsNullOrEmpty(receiver.SourceName) ? receiver.SourceUrl == sender.Url : receiver.SourceName == sender.Name;
        }

        private static void FreeFrame(Frame frame)
        {
            Marshal.FreeHGlobal(frame.Type == frame_type_e.frame_type_video ? frame.Video.p_data : frame.Audio.p_data);
        }

        private static void FreeSources(Finder finder)
        {
            finder.Strings.ForEach(Marshal.FreeCoTaskMem);
            finder.Strings.Clear();
            Marshal.FreeHGlobal(finder.Sources);
            finder.Sources = IntPtr.Zero;
        }

        private static IntPtr NewHandle()
        {
            return new IntPtr(++_nextHandle);
        }

        /// <summary>
        /// A synthesized time code is the current time in 100 ns units since 1970, as NDI counts it.
        /// </summary>
        private static long Now(long timecode)
        {
            return timecode == send_timecode_synthesize ? (DateTime.UtcNow - DateTime.UnixEpoch).Ticks : timecode;
        }
    }
}
