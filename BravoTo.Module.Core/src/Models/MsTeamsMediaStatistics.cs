/*
 * Teams audio and video statistics each carry a MsTeamsNetworkMetrics block with average and
 * maximum packet loss percentages and round-trip delays for each direction. Audio also records
 * average and maximum inbound jitter. Video adds an average outbound allocated bit rate. Delays
 * and jitter are TimeSpans, so they carry their own units.
 */
namespace BravoTo.Module.Core.Models
{
	public class MsTeamsNetworkMetrics
	{
		public double AverageInboundPacketLossRateInPercentage { get; set; }
		public double AverageOutboundPacketLossRateInPercentage { get; set; }

		public double MaximumInboundPacketLossRateInPercentage { get; set; }
		public double MaximumOutboundPacketLossRateInPercentage { get; set; }

		public TimeSpan InboundRoundTripDelay { get; set; }
		public TimeSpan OutboundRoundTripDelay { get; set; }

		public TimeSpan MaximumInboundRoundTripDelay { get; set; }
		public TimeSpan MaximumOutboundRoundTripDelay { get; set; }
	}

	public class MsTeamsAudioStatistics : AudioStatistics
	{
		public TimeSpan AverageInboundNetworkJitter { get; set; }
		public TimeSpan MaximumInboundNetworkJitter { get; set; }

		public MsTeamsNetworkMetrics NetworkStats { get; set; }
	}

	public class MsTeamsVideoStatistics : VideoStatistics
	{
		public uint AverageOutboundAllocatedBitRatePerSecond { get; set; }
		public MsTeamsNetworkMetrics NetworkStats { get; set; }
	}
}
