/*
 * Fills native NDI frame structs from managed frame descriptions and hands them to a send
 * instance. Video goes out as one progressive frame that carries the caller's timestamp. Audio
 * uses the interleaved 16-bit utility call, which takes integer samples directly.
 */
using BravoTo.Module.NDI.Models;
using NewTek;
using System;

namespace BravoTo.Module.NDI.UncompressedSender
{
    public static class UncompressedSenderHelper
    {
        public static void SendVideoFrame(UncompressedVideoFrame frame, IntPtr sendInstancePtr)
        {
            // Width over height, e.g. 1920/1080 ≈ 1.778. The division is in float, so a zero
            // height gives infinity or NaN rather than an exception.
            var aspectRatio = (float)frame.Width / (float)frame.Height;

            // The timecode is left for the library to synthesize, while timestamp carries the
            // caller's value.
            var uncompressedFrame = new NDIlib.video_frame_v2_t
            {
                xres = frame.Width,
                yres = frame.Height,
                FourCC = frame.FourCC,
                frame_rate_N = 10000000,
                frame_rate_D = 1,
                picture_aspect_ratio = aspectRatio,
                frame_format_type = NDIlib.frame_format_type_e.frame_format_type_progressive,
                timecode = NDIlib.send_timecode_synthesize,
                p_data = frame.Data,
                line_stride_or_data_size_in_bytes = frame.Stride,
                p_metadata = IntPtr.Zero,
                timestamp = frame.TimeStamp,
            };

            NDIlib.send_send_video_v2(sendInstancePtr, ref uncompressedFrame);
        }

        public static void SendAudio16BitPCM(Audio16BitPCMData audioData, IntPtr sendInstancePtr)
        {
            // Copy audio packet into NDI audio frame and send it.
            var ndiAudioFrame = new NDIlib.audio_frame_interleaved_16s_t
            {
                no_channels = audioData.ChannelCount,
                no_samples = audioData.SampleCount,
                p_data = audioData.Data,
                reference_level = 20,
                sample_rate = audioData.SampleRate,
                timecode = NDIlib.send_timecode_synthesize
            };

            NDIlib.util_send_send_audio_interleaved_16s(sendInstancePtr, ref ndiAudioFrame);
        }
    }
}
