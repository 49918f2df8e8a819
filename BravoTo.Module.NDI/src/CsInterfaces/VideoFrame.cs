using NewTek;
using System;
using System.Runtime.InteropServices;

namespace BravoTo.Module.NDI.CsInterfaces
{
    /// <summary>
    /// One NDI video frame over its own copy of the caller's pixels, so the caller's buffer may be released
    /// once it is built; the copy is freed on Dispose.
    /// </summary>
    public class VideoFrame : IDisposable
    {
        public NDIlib.video_frame_v2_t _ndiVideoFrame;

        public VideoFrame(IntPtr bufferPtr, int width, int height, int stride, NDIlib.FourCC_type_e fourCC, float aspectRatio, int frameRateNumerator, int frameRateDenominator, NDIlib.frame_format_type_e format)
        {
            var bufferSize = stride * height;
            var data = Marshal.AllocHGlobal(bufferSize);
            unsafe
            {
                Buffer.MemoryCopy((void*)bufferPtr, (void*)data, bufferSize, bufferSize);
            }

            _ndiVideoFrame = new NDIlib.video_frame_v2_t
            {
                xres = width,
                yres = height,
                FourCC = fourCC,
                frame_rate_N = frameRateNumerator,
                frame_rate_D = frameRateDenominator,
                picture_aspect_ratio = aspectRatio,
                frame_format_type = format,
                timecode = NDIlib.send_timecode_synthesize,
                p_data = data,
                line_stride_or_data_size_in_bytes = stride,
                p_metadata = IntPtr.Zero
            };
        }

        public void Dispose()
        {
            Marshal.FreeHGlobal(_ndiVideoFrame.p_data);
            _ndiVideoFrame.p_data = IntPtr.Zero;
        }
    }
}
