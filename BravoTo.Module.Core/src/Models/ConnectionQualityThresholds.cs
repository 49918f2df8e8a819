/*
 * Defaults are 1% acceptable loss, 5% bad loss, 30 ms jitter, and 2 s for both interval and
 * stream-lost time.
 */
namespace BravoTo.Module.Core.Models
{
	public class ConnectionQualityThresholds
	{
		public double AcceptableLossPercent { get; set; } = 1;

		public double BadLossPercent { get; set; } = 5;

		public int JitterLimitMs { get; set; } = 30;

		public int MeasurementIntervalSec { get; set; } = 2;

		public int StreamLostSec { get; set; } = 2;
	}
}
