namespace BravoTo.Module.Configuration.Models
{
    /// <summary>
    /// Global settings for the per-call connection quality monitor. Each conference type has its own threshold block because
    /// the media path and expected stabilization behaviour differ too much to share one global set of values.
    /// </summary>
    public class CS_ConnectionQualitySettings
    {
        /// <summary>
        /// Example with defaults: 0.5% loss is green, 3% is yellow, 6% is red; 0.5% loss with 40 ms
        /// jitter is yellow.
        /// </summary>
        public bool Enabled { get; set; } = true;
        public CS_ConnectionQualityThresholds Teams { get; set; } = new CS_ConnectionQualityThresholds();
        public CS_ConnectionQualityThresholds WebRtc { get; set; } = new CS_ConnectionQualityThresholds();
        public CS_ConnectionQualityThresholds WhatsApp { get; set; } = new CS_ConnectionQualityThresholds();
    }

    /// <summary>
    /// Keep AcceptableLossPercent at or below BadLossPercent so a yellow band can exist between
    /// them.
    /// </summary>
    public class CS_ConnectionQualityThresholds
    {
        /// <summary>Below this packet loss percentage the call is rated green, above it (and below <see cref="BadLossPercent"/>) it is yellow.</summary>
        public double AcceptableLossPercent { get; set; } = 1.0;
        /// <summary>Above this packet loss percentage the call is rated red.</summary>
        public double BadLossPercent { get; set; } = 5.0;
        /// <summary>If a previously seen RTP counter has not advanced for this many seconds the call is rated black.</summary>
        public int StreamLostSec { get; set; } = 2;
        /// <summary>Jitter threshold in milliseconds. Jitter above this value downgrades the call to yellow even with acceptable loss.</summary>
        public int JitterLimitMs { get; set; } = 30;
        /// <summary>Interval in seconds at which counters are sampled to compute loss and jitter; also the granularity of the decision log.</summary>
        public int MeasurementIntervalSec { get; set; } = 2;
    }
}
