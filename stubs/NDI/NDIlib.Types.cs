// Stand-in for the types of the NDI .NET wrapper (NewTek.NDIlib), the NDI SDK is not to be had here.
// Only the types and members that 006 and 007 use; enum values are the FourCC codes of the formats.
using System;

namespace NewTek
{
    public static partial class NDIlib
    {
        public const long send_timecode_synthesize = long.MaxValue;

        public struct source_t
        {
            public IntPtr p_ndi_name;
            public IntPtr p_url_address;
        }

        public struct find_create_t
        {
            public bool show_local_sources;
            public IntPtr p_groups;
            public IntPtr p_extra_ips;
        }

        public enum recv_bandwidth_e
        {
            recv_bandwidth_highest = 100
        }

        public enum recv_color_format_e
        {
            recv_color_format_fastest = 100
        }

        public struct recv_create_v3_t
        {
            public source_t source_to_connect_to;
            public recv_color_format_e color_format;
            public recv_bandwidth_e bandwidth;
            public bool allow_video_fields;
            public IntPtr p_ndi_recv_name;
        }

        /// <summary>
        /// The real enum also has frame_type_error and frame_type_status_change, so code built on
        /// this stub never meets a lost connection or a changed source.
        /// </summary>
        public enum frame_type_e
        {
            frame_type_none = 0,
            frame_type_video = 1,
            frame_type_audio = 2,
            frame_type_metadata = 3
        }

        public enum FourCC_type_e
        {
            FourCC_type_BGRA = 0x41524742,
            FourCC_type_UYVY = 0x59565955,
            FourCC_type_UYVA = 0x41565955,
            NDIlib_FourCC_video_type_I420 = 0x30323449,
            NDIlib_FourCC_video_type_NV12 = 0x3231564E
        }

        public enum FourCC_video_type_ex_e
        {
            FourCC_type_H264_highest_bandwidth = 0x34363248,
            FourFourCC_type_H264_lowest_bandwidth = 0x34363268
        }

        public enum compressed_FourCC_type_e
        {
            FourCC_type_H264 = 0x34363248
        }

        public enum frame_format_type_e
        {
            frame_format_type_progressive = 1
        }

        public struct video_frame_v2_t
        {
            public int xres;
            public int yres;
            public FourCC_type_e FourCC;
            public int frame_rate_N;
            public int frame_rate_D;
            public float picture_aspect_ratio;
            public frame_format_type_e frame_format_type;
            public long timecode;
            public IntPtr p_data;
            public int line_stride_or_data_size_in_bytes;
            public IntPtr p_metadata;
            public long timestamp;
        }

        /// <summary>
        /// Received audio; p_data holds interleaved 16-bit samples as the sender gave them.
        /// </summary>
        public struct audio_frame_v3_t
        {
            public int sample_rate;
            public int no_channels;
            public int no_samples;
            public long timecode;
            /// <summary>
            /// The real v3 frame also has a FourCC field, and its receivers get planar 32-bit float
            /// audio with channel_stride_in_bytes set; this stub has no FourCC field.
            /// </summary>
            public IntPtr p_data;
            public int channel_stride_in_bytes;
            public IntPtr p_metadata;
            public long timestamp;
        }

        public struct metadata_frame_t
        {
            public int length;
            public long timecode;
            public IntPtr p_data;
        }

        public struct send_create_t
        {
            public IntPtr p_ndi_name;
            public IntPtr p_groups;
            public bool clock_video;
            public bool clock_audio;
        }

        public struct compressed_packet_t
        {
            public int version;
            public compressed_FourCC_type_e fourCC;
            public long pts;
            public long dts;
            public ulong reserved;
            public int flags;
            public int data_size;
            public int extra_data_size;
        }

        public struct frame_scatter_t
        {
            public IntPtr p_data_blocks;
            public IntPtr p_data_blocks_size;
        }

        public struct audio_frame_interleaved_16s_t
        {
            public int sample_rate;
            public int no_channels;
            public int no_samples;
            public long timecode;
            public int reference_level;
            public IntPtr p_data;
        }
    }
}
