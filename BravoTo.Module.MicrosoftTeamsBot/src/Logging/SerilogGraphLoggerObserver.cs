/*
 * Forwards log events from the Graph communications logger to Serilog, mapping each trace level to
 * the matching Serilog method. Error events get process id, correlation id and caller details
 * appended to the message, one per line; other levels pass only the message.
 */
using System;
using System.Diagnostics;
using Microsoft.Graph.Communications.Common.Telemetry;
using Serilog;

namespace BravoTo.Module.MicrosoftTeamsBot.Logging
{
    public class SerilogGraphLoggerObserver : IObserver<LogEvent>
    {
        private readonly ILogger _serilogLogger;

        public SerilogGraphLoggerObserver(ILogger serilogLogger) => _serilogLogger = serilogLogger;

        public void OnNext(LogEvent logEvent)
        {
            // Levels outside these four, such as TraceLevel.Off, match no case and are not logged.
            switch (logEvent.Level)
            {
                case TraceLevel.Verbose:
                    _serilogLogger.Verbose(logEvent.Message);
                    break;
                case TraceLevel.Info:
                    _serilogLogger.Information(logEvent.Message);
                    break;
                case TraceLevel.Warning:
                    _serilogLogger.Warning(logEvent.Message);
                    break;
                case TraceLevel.Error:
                    // For the message "Call failed", the result reads "Call failed", then "Process
                    // Id: …", "Correlation Id: …", and the caller's line, member and file, each on
                    // its own line.
                    var description = logEvent.Message +
                                      $"\nProcess Id: {logEvent.ProcessId}" +
                                      $"\nCorrelation Id: {logEvent.CorrelationId}" +
                                      $"\nLine number: {logEvent.CallerInfo.LineNumber}" +
                                      $"\nMember name: {logEvent.CallerInfo.MemberName}" +
                                      $"\nFile path: {logEvent.CallerInfo.FilePath}";

                    _serilogLogger.Error(description);
                    break;
            }
        }

        /// <summary>
        /// Completion and error notifications from the source are ignored, so nothing is logged for
        /// them.
        /// </summary>
        public void OnCompleted() {

        }

        public void OnError(Exception error) {
            
        }
    }
}
