using System;

namespace BravoTo.Module.Core.Models
{
    [Serializable]
    public enum VideoFormat
    {
        /// <summary>
        /// Pixel layouts of video buffers; 4:2:0 formats carry a quarter-resolution colour plane.
        /// </summary>
        I420, // YUV 8 bit planar format with 4:2:0 chroma sub-sampling
        NV12, // YUV 8 bit semi-planar (Y plane followed by an interleaved UV plane) format with 4:2:0 chroma sub-sampling
        UYVY, // YUV 8 bit packed format with 4:2:2 chroma sub-sampling
        YUY2, // YUV 8 bit packed format with 4:2:2 chroma sub-sampling

        // Name the web host uses for the same value
        IYUV = I420
    }
}
