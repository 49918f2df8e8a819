/*
 * Describes one video frame exchanged with native code: a raw pointer to pixel data with its size,
 * dimensions, timestamp and pixel format.
 */
using System;

namespace WebRtcNativeSharp.Models
{
    public struct VideoFrame
    {
        public IntPtr Data { get; set; }
        public int Size { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        public uint Timestamp { get; set; }
        public VideoFormatType Format { get; set; }
    }

    public enum VideoFormatType
    {
        /// <summary>
        /// Numbered from 0 by order: NV12 0, I420 1, I422 2, UYVY 3; the lowercase and I420v
        /// aliases reuse 0 and 1, and Invalid is -1.
        /// </summary>
        NV12,
        I420,
        I422,
        UYVY,

        // Names callers use for the same formats
        I420v = I420,
        i420 = I420,
        nv12 = NV12,
        Invalid = -1
    }
}
