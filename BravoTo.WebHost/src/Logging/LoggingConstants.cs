/*
 * Shared Serilog settings: a "BravoTo" prefix, Verbose as the console minimum level, and a
 * day-rolling log file under ./logs that keeps 14 files.
 */
using Serilog.Events;
using Serilog;

namespace BravoTo.WebHost.Logging
{
    public static class LoggingConstants
    {
        public static readonly string LOG_PREFIX = "BravoTo";
        public static readonly LogEventLevel LOG_CONSOLE_MIN_LEVEL = LogEventLevel.Verbose;

        // FileLogger
        public static readonly string LOG_FILE_PATH = "./logs/GarvidexLog-";
        public static readonly RollingInterval LOG_FILE_ROLLING_INTERVAL = RollingInterval.Day;
        public static readonly int LOG_FILE_RETAINED_FILE_COUNT_LIMIT = 14;
    }
}
