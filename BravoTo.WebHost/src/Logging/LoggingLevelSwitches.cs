using Serilog.Core;
using Serilog.Events;

namespace BravoTo.WebHost.Logging
{
    public class LoggingLevelSwitches
    {
        // Set the default log level to Information.
        public static readonly LoggingLevelSwitch LogLevelSwitch = new LoggingLevelSwitch(initialMinimumLevel: LogEventLevel.Information);
    }
}
