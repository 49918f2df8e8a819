/*
 * Holds the snapshot that PeerConnection.GetStats returns. It is made of four per-direction
 * structs that native GetStats fills through ref parameters. Each struct crosses the native
 * boundary by reference, so its field order and field types define its memory layout. Adding,
 * removing or reordering properties changes where native code writes each value.
 */
namespace WebRtcNativeSharp.Models
{
    public struct WebRtcStats
    {
        /// <summary>
        /// All four members are value-type copies, so changing this snapshot has no effect on later
        /// GetStats results.
        /// </summary>
        public InboundAudioStats InboundAudioStats { get; set; }
        public OutboundAudioStats OutboundAudioStats { get; set; }
        public InboundVideoStats InboundVideoStats { get; set; }
        public OutboundVideoStats OutboundVideoStats { get; set; }
    }

    /// <summary>
    /// Cumulative counters use unsigned types (uint, ulong), rates and delays are doubles, and
    /// PacketsLost alone is a signed int.
    /// </summary>
    public struct InboundAudioStats
    {
        public double Jitter { get; set; }
        public int PacketsLost { get; set; }
        public uint PacketsReceived { get; set; }
        public double PacketsReceivedPerSecond { get; set; }
        public ulong BytesReceived { get; set; }
        public double BytesReceivedInBitsPerSecond { get; set; }
        public double JitterBufferDelay { get; set; }
        public double JitterBufferDelayEmittedCountInMs { get; set; }
        public double JitterBufferTargetDelay { get; set; }
        public double JitterBufferTargetDelayEmittedCountInMs { get; set; }
        public double JitterBufferMinimumDelay { get; set; }
        public double JitterBufferMinimumDelayEmittedCountInMs { get; set; }
        public ulong JitterBufferEmittedCount { get; set; }
        /// <summary>
        /// Codec sits between the jitter-buffer fields and the remaining counters, so every field
        /// after it lies at an offset that depends on the size of the AudioCodec type.
        /// </summary>
        public AudioCodec Codec { get; set; }
        public ulong PacketsDiscarded { get; set; }
        public double LastPacketReceivedTimestamp { get; set; }

        /// <summary>
        /// These sample and concealment counters, each with a per-second rate, follow the codec and
        /// have no counterpart in InboundVideoStats.
        /// </summary>
        public ulong TotalSamplesReceived { get; set; }
        public double TotalSamplesReceivedPerSecond { get; set; }
        public ulong ConcealedSamples { get; set; }
        public double ConcealedSamplesPerSecond { get; set; }
        public ulong SilentConcealedSamples { get; set; }
        public double SilentConcealedSamplesPerSecond { get; set; }
    }

    /// <summary>
    /// Its first thirteen fields match InboundAudioStats in name, type and order, from Jitter
    /// through JitterBufferEmittedCount; after that it holds a VideoCodec and frame-level counters.
    /// </summary>
    public struct InboundVideoStats
    {
        public double Jitter { get; set; }
        public int PacketsLost { get; set; }
        public uint PacketsReceived { get; set; }
        public double PacketsReceivedPerSecond { get; set; }
        public ulong BytesReceived { get; set; }
        public double BytesReceivedInBitsPerSecond { get; set; }
        public double JitterBufferDelay { get; set; }
        public double JitterBufferDelayEmittedCountInMs { get; set; }
        public double JitterBufferTargetDelay { get; set; }
        public double JitterBufferTargetDelayEmittedCountInMs { get; set; }
        public double JitterBufferMinimumDelay { get; set; }
        public double JitterBufferMinimumDelayEmittedCountInMs { get; set; }
        public ulong JitterBufferEmittedCount { get; set; }
        public VideoCodec Codec { get; set; }
        public int FramesReceived { get; set; }
        public uint FrameWidth { get; set; }
        public uint FrameHeight { get; set; }
        public double FramesPerSecond { get; set; }
        /// <summary>
        /// FramesDropped is a uint while FramesReceived above is an int, so the two counters differ
        /// in signedness and range.
        /// </summary>
        public uint FramesDropped { get; set; }
        public uint FirCount { get; set; }
        public uint PliCount { get; set; }
        public uint NackCount { get; set; }
        public ulong QpSum { get; set; }
    }

    /// <summary>
    /// Holds send-side counters, each paired with a per-second rate, plus retransmissions,
    /// TargetBitrate and the codec.
    /// </summary>
    public struct OutboundAudioStats
    {
        public uint PacketsSent { get; set; }
        public double PacketsSentPerSecond { get; set; }
        public ulong BytesSent { get; set; }
        public double BytesSentInBitsPerSecond { get; set; }
        public ulong RetransmittedPacketsSent { get; set; }
        public double RetransmittedPacketsSendPerSecond { get; set; }
        public double TargetBitrate { get; set; }
        public AudioCodec Codec { get; set; }
    }
}
