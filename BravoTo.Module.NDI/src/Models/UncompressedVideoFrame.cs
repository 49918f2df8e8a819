using NewTek;
using System;

namespace BravoTo.Module.NDI.Models
{
    /// <summary>
    /// A raw frame in native memory, passed to the library as is; Width / Height is float division,
    /// so a zero Height yields an infinite or NaN aspect ratio, not an exception.
    /// </summary>
    public class UncompressedVideoFrame
    {
        // Getting or setting frame data.
        public IntPtr Data { get; set; }

        // Getting or setting frame width.
        public int Width { get; set; }

        // Getting or setting frame height.
        public int Height { get; set; }

        // Getting or setting frame stride.
        public int Stride { get; set; }

        // Getting or setting frame “FourCC”, FourCC (four character code, e.g. UYVY) identifying the format..
        public NDIlib.FourCC_type_e FourCC { get; set; }

        // Getting or setting frame timecode.
        public long TimeStamp { get; set; }
    }
}
