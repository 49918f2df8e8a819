/*
 * Holds an on/off switch and one set of connection quality thresholds for each of three tools
 * (Teams, WebRtc, WhatsApp), checks those thresholds, and converts them to and from the
 * configuration shape and the core shape. Validate runs the same checks on each tool in turn and
 * collects every problem as a tool name and message pair instead of stopping at the first one.
 * FromConfig turns a null configuration into a default one before copying. ToConfig and ToCore
 * copy the current values without calling Validate, so checking is left to the caller.
 */
using System.Collections.Generic;

namespace BravoTo.WebHost.Models.ApiModels
{
    public class ConnectionQualitySettingsModel
    {
        /// <summary>
        /// These limits set the inclusive ranges that AddErrors checks and also appear in its
        /// messages, so changing one changes both the rule and the text.
        /// </summary>
        public const int MinMeasurementIntervalSec = 1;
        public const int MaxMeasurementIntervalSec = 30;
        public const int MinStreamLostSec = 1;
        public const int MaxStreamLostSec = 60;
        /// <summary>
        /// Jitter has only an upper constant; its lower bound of 0 is written directly in
        /// AddErrors.
        /// </summary>
        public const int MaxJitterLimitMs = 1000;

        public bool Enabled { get; set; } = true;

        /// <summary>
        /// Each tool starts with its own default thresholds instance; a tool later set to null is
        /// reported by Validate as 'Thresholds missing.'
        /// </summary>
        public ConnectionQualityThresholdsModel Teams { get; set; } = new ConnectionQualityThresholdsModel();
        public ConnectionQualityThresholdsModel WebRtc { get; set; } = new ConnectionQualityThresholdsModel();
        public ConnectionQualityThresholdsModel WhatsApp { get; set; } = new ConnectionQualityThresholdsModel();

        /// <summary>
        /// Returns an empty sequence when all three tools pass. Errors come in tool order Teams,
        /// WebRtc, WhatsApp, and within a tool in the order of the checks.
        /// </summary>
        public IEnumerable<(string Tool, string Message)> Validate()
        {
            var errors = new List<(string, string)>();
            AddErrors(errors, "Teams", Teams);
            AddErrors(errors, "WebRtc", WebRtc);
            AddErrors(errors, "WhatsApp", WhatsApp);
            return errors;
        }

        /// <summary>
        /// The checks are independent, except that a loss value outside 0..100 skips the check that
        /// Bad is above Acceptable, so one tool yields at most four messages.
        /// </summary>
        private static void AddErrors(List<(string Tool, string Message)> errors, string tool, ConnectionQualityThresholdsModel thresholds)
        {
            if (thresholds == null)
            {
                errors.Add((tool, "Thresholds missing."));
                return;
            }

            // Example: Acceptable 1 and Bad 5 pass; Acceptable 5 and Bad 5 fail the ordering check
            // because Bad must be strictly higher; Acceptable -1 gives only the range message.
            if (thresholds.AcceptableLossPercent < 0 || thresholds.AcceptableLossPercent > 100 ||
                thresholds.BadLossPercent < 0 || thresholds.BadLossPercent > 100)
            {
                errors.Add((tool, "Packet loss limits must be between 0 and 100 %."));
            }
            else if (thresholds.BadLossPercent <= thresholds.AcceptableLossPercent)
            {
                errors.Add((tool, "The packet loss limit for 'Bad' must be higher than the limit for 'Acceptable'."));
            }

            if (thresholds.JitterLimitMs < 0 || thresholds.JitterLimitMs > MaxJitterLimitMs)
            {
                errors.Add((tool, $"The jitter limit must be between 0 and {MaxJitterLimitMs} ms."));
            }

            // Both ends are inclusive: 1 and 30 pass, 0 and 31 fail.
            if (thresholds.MeasurementIntervalSec < MinMeasurementIntervalSec || thresholds.MeasurementIntervalSec > MaxMeasurementIntervalSec)
            {
                errors.Add((tool, $"The measurement interval must be between {MinMeasurementIntervalSec} and {MaxMeasurementIntervalSec} s."));
            }

            if (thresholds.StreamLostSec < MinStreamLostSec || thresholds.StreamLostSec > MaxStreamLostSec)
            {
                errors.Add((tool, $"The stream lost time must be between {MinStreamLostSec} and {MaxStreamLostSec} s."));
            }
        }

        /// <summary>
        /// Nested null thresholds are replaced by defaults in the same way, by
        /// ConnectionQualityThresholdsModel.FromConfig.
        /// </summary>
        public static ConnectionQualitySettingsModel FromConfig(Module.Configuration.Models.CS_ConnectionQualitySettings config)
        {
            config = config ?? new Module.Configuration.Models.CS_ConnectionQualitySettings();
            return new ConnectionQualitySettingsModel
            {
                Enabled = config.Enabled,
                Teams = ConnectionQualityThresholdsModel.FromConfig(config.Teams),
                WebRtc = ConnectionQualityThresholdsModel.FromConfig(config.WebRtc),
                WhatsApp = ConnectionQualityThresholdsModel.FromConfig(config.WhatsApp),
            };
        }

        /// <summary>
        /// Copies the values as they are, including values that Validate would reject.
        /// </summary>
        public Module.Configuration.Models.CS_ConnectionQualitySettings ToConfig()
        {
            return new Module.Configuration.Models.CS_ConnectionQualitySettings
            {
                Enabled = Enabled,
                Teams = Teams.ToConfig(),
                WebRtc = WebRtc.ToConfig(),
                WhatsApp = WhatsApp.ToConfig(),
            };
        }

        /// <summary>
        /// Builds the core shape in the same way, also without validation.
        /// </summary>
        public Module.Core.Models.ConnectionQualitySettings ToCore()
        {
            return new Module.Core.Models.ConnectionQualitySettings
            {
                Enabled = Enabled,
                Teams = Teams.ToCore(),
                WebRtc = WebRtc.ToCore(),
                WhatsApp = WhatsApp.ToCore(),
            };
        }
    }
}
