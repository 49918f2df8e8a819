/*
 * Routes media platform log statements to Serilog at the matching level; a level other than the
 * four checked here is dropped without output.
 */
using Microsoft.Skype.Bots.Media;
using Serilog;

namespace BravoTo.Module.MicrosoftTeamsBot.Logging
{
    public class SerilogMediaPlatformLogger : IMediaPlatformLogger
    {
        private readonly ILogger _logger;

        public SerilogMediaPlatformLogger(ILogger logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// The statement is passed as the Serilog message template, so any braces in it are read as
        /// template placeholders.
        /// </summary>
        public void WriteLog(LogLevel level, string logStatement)
        {
            if (level == LogLevel.Verbose)
            {
                _logger.Verbose(logStatement);
            }
            else if (level == LogLevel.Information)
            {
                _logger.Information(logStatement);
            }
            else if (level == LogLevel.Warning)
            {
                _logger.Warning(logStatement);
            }
            else if (level == LogLevel.Error)
            {
                _logger.Error(logStatement);
            }
        }
    }
}
