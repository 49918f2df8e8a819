/*
 * MediaStatistics holds one audio block and one video block, both typed as the shared base, which
 * has unsigned packet counts and bit rates. AudioStatistics adds nothing. VideoStatistics adds
 * frame rates and frame sizes in each direction. Both subclasses are abstract, so only their
 * subclasses can be instantiated, and the MediaStatistics properties accept the base type or any
 * subclass.
 */
namespace BravoTo.Module.Core.Models
{
    public class MediaStatistics
    {
        public CommonMediaStatistics AudioStatistics { get; set; }
        public CommonMediaStatistics VideoStatistics { get; set; }
    }

    public class CommonMediaStatistics
    {
        public uint PacketsReceived { get; set; }
        public uint PacketsSent { get; set; }

        public uint InboundBitRatePerSecond { get; set; }
        public uint OutboundBitRatePerSecond { get; set; }
    }

    public abstract class AudioStatistics : CommonMediaStatistics
    {
    }

    public abstract class VideoStatistics : CommonMediaStatistics
    {
        public double InboundFramesPerSecond { get; set; }
        public double OutboundFramesPerSecond { get; set; }

        public uint InboundFrameWidth { get; set; }
        public uint InboundFrameHeight { get; set; }

        public uint OutboundFrameWidth { get; set; }
        public uint OutboundFrameHeight { get; set; }
    }
}
