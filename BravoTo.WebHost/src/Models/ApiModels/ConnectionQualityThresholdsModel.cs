namespace BravoTo.WebHost.Models.ApiModels
{
    /// <summary>
    /// Per-channel limits. The defaults (1 %, 5 %, 30 ms, 2 s, 2 s) pass the checks in
    /// ConnectionQualitySettingsModel.
    /// </summary>
    public class ConnectionQualityThresholdsModel
    {
        /// <summary>
        /// Upper bound of the acceptable packet loss range in percent
        /// </summary>
        public double AcceptableLossPercent { get; set; } = 1;

        /// <summary>
        /// Lower bound of the bad packet loss range in percent
        /// </summary>
        public double BadLossPercent { get; set; } = 5;

        /// <summary>
        /// Upper bound of the acceptable jitter range in milliseconds
        /// </summary>
        public int JitterLimitMs { get; set; } = 30;

        /// <summary>
        /// Measurement interval in seconds
        /// </summary>
        public int MeasurementIntervalSec { get; set; } = 2;

        /// <summary>
        /// Seconds without a measured packet before a stream is considered lost
        /// </summary>
        public int StreamLostSec { get; set; } = 2;

        /// <summary>
        /// A null config maps to the config type's own defaults, which can differ from the defaults
        /// on this model.
        /// </summary>
        public static ConnectionQualityThresholdsModel FromConfig(Module.Configuration.Models.CS_ConnectionQualityThresholds config)
        {
            config = config ?? new Module.Configuration.Models.CS_ConnectionQualityThresholds();
            return new ConnectionQualityThresholdsModel
            {
                AcceptableLossPercent = config.AcceptableLossPercent,
                BadLossPercent = config.BadLossPercent,
                JitterLimitMs = config.JitterLimitMs,
                MeasurementIntervalSec = config.MeasurementIntervalSec,
                StreamLostSec = config.StreamLostSec,
            };
        }

        /// <summary>
        /// Copies values as they are, with no range checks. Validation is done by the owning
        /// settings model.
        /// </summary>
        public Module.Configuration.Models.CS_ConnectionQualityThresholds ToConfig()
        {
            return new Module.Configuration.Models.CS_ConnectionQualityThresholds
            {
                AcceptableLossPercent = AcceptableLossPercent,
                BadLossPercent = BadLossPercent,
                JitterLimitMs = JitterLimitMs,
                MeasurementIntervalSec = MeasurementIntervalSec,
                StreamLostSec = StreamLostSec,
            };
        }

        /// <summary>
        /// Like ToConfig, this copies every threshold unchanged into the core model.
        /// </summary>
        public Module.Core.Models.ConnectionQualityThresholds ToCore()
        {
            return new Module.Core.Models.ConnectionQualityThresholds
            {
                AcceptableLossPercent = AcceptableLossPercent,
                BadLossPercent = BadLossPercent,
                JitterLimitMs = JitterLimitMs,
                MeasurementIntervalSec = MeasurementIntervalSec,
                StreamLostSec = StreamLostSec,
            };
        }
    }
}
