/*
 * Carries one encoded H.264 frame with its size, timestamp, key-frame flag and codec extra data.
 */
namespace BravoTo.Module.NDI.Models
{
    public class H264VideoData
    {
        public byte[] Data { get; set; }

        public byte[] ExtraData { get; set; }

        public long TimeStamp { get; set; }

        public bool IsIFrame { get; set; }

        public int Width { get; set; }

        public int Height { get; set; }
    }
}
