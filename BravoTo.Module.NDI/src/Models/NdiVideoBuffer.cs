using NewTek;
using System;

namespace BravoTo.Module.Ndi.Models
{
    /// <summary>
    /// One received frame; Data is only valid while the receiver's event handlers run.
    /// </summary>
    public class NdiVideoBuffer
    {
        public int Width
        {
            get ; set;
        }
        public int Height 
        {
            get; set;
        }

        public long Timestamp
        {
            get; set;
        }

        /// <summary>
        /// Gets or sets the pointer to the video buffer.
        /// </summary>
        public IntPtr Data
        {
            get; set;
        }

        /// <summary>
        /// Gets or sets the buffer data size.
        /// </summary>
        public int DataSize
        {
            // Computed as Stride times Height.
            get; set;
        }

        public int Stride
        {
            get; set;
        }

        public NDIlib.FourCC_type_e Format
        {
            get; set;
        }

        /// <summary>
        /// Frame-rate numerator over denominator, e.g. 30000 / 1001 ≈ 29.97.
        /// </summary>
        public float Fps
        {
            get; set;
        }
    }
}
