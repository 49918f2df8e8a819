/*
 * Describes one received video frame for a device's PBX account: its width, height, row stride,
 * pixel format and timestamp, plus the frame bytes as a raw pointer with a length.
 */
using System;

namespace BravoTo.Module.Core.Models.EventArgs
{
    public class CollaborationToolVideoReceivedEventArgs
    {
        public string HybridDeviceName { get; set; }
        public int PbxAccountIndex { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        public int Stride { get; set; }
        public IntPtr Data { get; set; }
        public long DataLength { get; set; }
        public long Timestamp { get; set; }
        public VideoFormat Format { get; set; }
    }
}
