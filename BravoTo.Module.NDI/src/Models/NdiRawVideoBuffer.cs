/*
 * Value type describing an uncompressed picture in native memory: its size, its stride and a data
 * pointer that it never frees.
 */
using System;

namespace BravoTo.Module.Ndi.Models
{
    public struct NdiRawVideoBuffer
    {
        public int Width
        {
            get;
            set;

        }

        public int Height
        {
            get;
            set;
        }

        public int Stride
        {
            get;
            set;
        }

        public IntPtr Data
        {
            get;
            set;
        }
    }
}
