/*
 * Holds one snapshot of counters and rates for outgoing video as a mutable struct, so each
 * assignment copies every value and changes to a copy never reach the original.
 */
namespace WebRtcNativeSharp.Models {
    public struct OutboundVideoStats {
        public uint PacketsSent { get; set; }
        public double PacketsSentPerSecond { get; set; }
        public ulong BytesSent { get; set; }
        public double BytesSentInBitsPerSecond { get; set; }
        public ulong RetransmittedPacketsSent { get; set; }
        public double RetransmittedPacketsSendPerSecond { get; set; }
        public double TargetBitrate { get; set; }
        /// <summary>
        /// Reads as UNKNOWN when never set, because UNKNOWN is 0.
        /// </summary>
        public VideoCodec Codec { get; set; }
        public uint FrameWidth { get; set; }
        public uint FrameHeight { get; set; }
        public double FramesPerSecond { get; set; }
        public uint FramesSent { get; set; }
        public uint FirCount { get; set; }
        public uint PliCount { get; set; }
        public uint NackCount { get; set; }
        public ulong QpSum { get; set; }
    }
}
