using BravoTo.Module.Core.Models;
using BravoTo.WebHost.Models;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;
using Serilog;
using Serilog.Events;
using Serilog.Formatting.Compact.Reader;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace BravoTo.WebHost.Logging
{
    public static class LogFileAccess
    {
        /// <summary>
        /// Declared as decimal so the division in the page count is not integer division: 401 / 200
        /// gives 2.005, which rounds up to 3 pages.
        /// </summary>
        private const decimal LOGS_PER_PAGE = 200;

        /// <summary>
        /// Multiline makes ^ match at every line start. A SIP REGISTER request line, a REGISTER
        /// retransmit notice or a "CSeq: n REGISTER" header on any line of a multi-line message
        /// therefore counts as a match.
        /// </summary>
        private static readonly Regex PbxRegisterMessageRegex = new Regex(
            @"^(Request|Response) (received|sent): \S+ REGISTER\b" +
            @"|^(Request|Response) retransmit \d+ for (request|response) REGISTER\b" +
            @"|^REGISTER sip:" +
            @"|^CSeq:\s*\d+\s+REGISTER\b",
            RegexOptions.Multiline | RegexOptions.Compiled);

        /// <summary>
        /// Lists the *.clef files directly inside ./logs, newest creation time first. The message
        /// counters are set to zero rather than read from the files. Any exception, such as a
        /// missing logs directory, yields an empty list, because entries are only added after every
        /// creation time has been collected.
        /// </summary>
        public static IEnumerable<LogFileOverview> GetLogFiles()
        {
            var directoryName = "./logs";

            // Matching GarvidexLog files will be sorted by date.
            List<LogFileOverview> logFiles = new List<LogFileOverview>();
            Dictionary<string, DateTime> logFileCreationDates = new Dictionary<string, DateTime>();

            try
            {
                string[] logFilePaths = Directory.GetFiles(directoryName, "*.clef", SearchOption.TopDirectoryOnly);

                foreach (string path in logFilePaths)
                {
                    DateTime creationTime = File.GetCreationTime(path);

                    logFileCreationDates.Add(Path.GetFileName(path), creationTime);
                }

                // Files are ordered by file-system creation time, not by name.
                foreach (var item in logFileCreationDates.OrderByDescending(f => f.Value))
                {
                    string fileName = item.Key;

                    LogFileOverview logFile = new LogFileOverview
                    {
                        Name = fileName,
                        Date = item.Value,
                        MessageCount = 0,
                        ErrorMessageCount = 0,
                        WarningMessageCount = 0
                    };

                    logFiles.Add(logFile);
                }
            }
            catch
            {
            }

            return logFiles;
        }

        /// <summary>
        /// Returns the whole file as UTF-8 text. It returns an empty string for a null or empty
        /// name and for any open or read failure; the failure is logged only if a logger is passed.
        /// </summary>
        public static async Task<string> GetRawLogFile(string fileName, ILogger logger = null)
        {
            if (string.IsNullOrEmpty(fileName))
            {
                return "";
            }

            // Any directory part of the requested name is dropped, so only files directly in the
            // logs folder can be opened.
            string path = GetRelativeLogFilePath(fileName);
            try
            {
                // ReadWrite sharing matches the live-tail reader pattern: the still-open current log file can then be read by this monitor without interfering with writes.
                using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    using (StreamReader sr = new StreamReader(fs, Encoding.UTF8))
                    {
                        return await sr.ReadToEndAsync();
                    }
                }
            }
            catch (Exception ex)
            {
                logger?.Warning(ex, "Error on reading log file {path}.", path);
            }

            return ""; // Opening log file failed
        }

        /// <summary>
        /// Reads the file, parses and filters the events, drops events later than requestDate,
        /// fills per-level counts and returns one page of 200 messages, newest first. A negative
        /// page returns only the name and date, with no messages. The same happens if the file is
        /// empty or unreadable, and the counts keep their defaults.
        /// </summary>
        public static LogFile GetLogFile(string fileName, LogFilters logFilters, DateTime requestDate, int page = 0)
        {
            var logFile = new LogFile
            {
                Name = fileName,
                Date = File.GetCreationTime(GetRelativeLogFilePath(fileName)),
                Messages = Enumerable.Empty<LogMessage>()
            };

            // Number of entries per page is limited.
            if (page < 0)
            {
                return logFile;
            }

            // ReadFile swallows read errors and returns an empty list, so a missing file ends up
            // on the empty-result path below.
            List<LogEvent> logEvents = ReadFile(fileName);
            if (logEvents.Any())
            {
                var parsedMessages = ParseLogMessages(logEvents);
                var filteredMessages = FilterLogMessages(parsedMessages, logFilters);

                // Filter log messages by the request datetime.
                var filteredMessagesByDateTime = filteredMessages.Where(m => m.Time <= requestDate);

                // The filtered sequence is lazy, so each Count here re-runs the context filter and
                // the REGISTER regex over all parsed messages. Message times are UTC (see
                // ParseLogMessages), so requestDate should be given in UTC for the cut-off to line
                // up.
                logFile.TotalMessageCount   = filteredMessagesByDateTime.Count();
                logFile.FatalMessageCount   = filteredMessagesByDateTime.Count(m => m.Level == LogEventLevel.Fatal);
                logFile.ErrorMessageCount   = filteredMessagesByDateTime.Count(m => m.Level == LogEventLevel.Error);
                logFile.WarningMessageCount = filteredMessagesByDateTime.Count(m => m.Level == LogEventLevel.Warning);
                logFile.InfoMessageCount    = filteredMessagesByDateTime.Count(m => m.Level == LogEventLevel.Information);
                logFile.DebugMessageCount   = filteredMessagesByDateTime.Count(m => m.Level == LogEventLevel.Debug);
                logFile.VerboseMessageCount = filteredMessagesByDateTime.Count(m => m.Level == LogEventLevel.Verbose);
                
                // Example: page 0 returns messages 1–200 and page 2 skips 400 and returns 401–600.
                // A page past the end yields an empty list.
                logFile.Messages = filteredMessagesByDateTime
                    .OrderByDescending(m => m.Time)
                    .Skip((int)(page * LOGS_PER_PAGE))  // Specify a number of log messsages to skip to implement pagination.
                    .Take((int)LOGS_PER_PAGE)           // Limit amount of log messages to a specified number.
                    .ToList();

                // Zero matching messages gives a PageCount of 0, and 200 gives exactly 1.
                logFile.PageCount = (int)Math.Ceiling(filteredMessagesByDateTime.Count() / LOGS_PER_PAGE);

                return logFile;
            }

            return logFile;
        }

        /// <summary>
        /// Produces one text line per event, in file order and unfiltered. It returns an empty
        /// string for a null or empty name or an unreadable file.
        /// </summary>
        public static string GetFormattedLogMessages(string fileName)
        {
            if (string.IsNullOrEmpty(fileName))
            {
                return "";
            }

            StringBuilder sb = new StringBuilder();

            var logEvents = ReadFile(fileName);

            foreach (var logEvent in logEvents)
            {
                // The timestamp is converted to server local time and printed with the long time
                // pattern "T", which carries no date. The context label and the rendered message
                // are separated by two tabs.
                string logEntry = $"[{GetLogLevelAbbreviation(logEvent.Level)}] {logEvent.Timestamp.ToLocalTime():T} :  {GetLogContextString(logEvent)}\t\t{logEvent.RenderMessage()}";
                sb.AppendLine(logEntry);
            }

            return sb.ToString();
        }

        /// <summary>
        /// Levels outside the six Serilog levels map to an empty string.
        /// </summary>
        private static string GetLogLevelAbbreviation(LogEventLevel logLevel)
        {
            switch (logLevel)
            {
                case LogEventLevel.Verbose:
                    return "VRB";
                case LogEventLevel.Debug:
                    return "DBG";
                case LogEventLevel.Information:
                    return "INF";
                case LogEventLevel.Warning:
                    return "WRN";
                case LogEventLevel.Error:
                    return "ERR";
                case LogEventLevel.Fatal:
                    return "FTL";
                default:
                    return "";
            }
        }

        /// <summary>
        /// Decodes compact JSON (CLEF) events one at a time until TryRead reports the end of the
        /// stream. Any exception discards the events read so far and returns a new empty list.
        /// </summary>
        private static List<LogEvent> ReadFile(string fileName, ILogger logger = null)
        {
            string path = GetRelativeLogFilePath(fileName);
            

            List<LogEvent> logEvents = new List<LogEvent>();

            try
            {
                // ReadWrite sharing matches the live-tail reader pattern: the still-open current log file can then be read by this monitor without interfering with writes.
                using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    using (StreamReader sr = new StreamReader(fs, Encoding.UTF8))
                    {
                        LogEventReader reader = new LogEventReader(sr);

                        while (reader.TryRead(out LogEvent logEvent))
                        {
                            logEvents.Add(logEvent);
                        }

                        return logEvents;
                    }
                }
            }
            catch (Exception ex)
            {
                logger?.Warning(ex, "Error on reading log file {path}.", path);
            }
            return new List<LogEvent>(); // Opening log file failed
        }

        /// <summary>
        /// Path.GetFileName removes directories, so "../secret.clef" becomes "logs/secret.clef".
        /// The folder is relative to the process working directory, the same one GetLogFiles scans
        /// as "./logs".
        /// </summary>
        private static string GetRelativeLogFilePath(string fileName)
        {
            // Log files are stored directly in the log folder; only the file name part is used.
            return Path.Combine("logs", Path.GetFileName(fileName));
        }

        private static IEnumerable<LogMessage> ParseLogMessages(IEnumerable<LogEvent> logEvents)
        {
            List<LogMessage> logMessages = new List<LogMessage>();

            foreach (var logEvent in logEvents)
            {
                // Time is stored as UTC, and the message template is rendered with its property
                // values filled in.
                var logMessage = new LogMessage
                {
                    Time = logEvent.Timestamp.UtcDateTime,
                    Level = logEvent.Level,
                    Message = logEvent.RenderMessage(),
                    Context = GetLogContext(logEvent)
                };

                logMessages.Add(logMessage);
            }

            return logMessages;
        }

        /// <summary>
        /// Applies two lazy stages. First, each message is kept only if its context's Include flag
        /// is set; a context not listed is always dropped. Second, when ExcludePbxRegisterLogs is
        /// on, PBX messages matching the REGISTER regex are removed.
        /// </summary>
        private static IEnumerable<LogMessage> FilterLogMessages(IEnumerable<LogMessage> logMessages, LogFilters filters)
        {
            return logMessages
                .Where(m => 
                {
                    switch (m.Context)
                    {
                        case LogContext.Global:
                            return filters.IncludeGlobalLogs;
                        case LogContext.Pbx:
                            return filters.IncludePbxLogs;
                        case LogContext.Teams:
                            return filters.IncludeTeamsLogs;
                        case LogContext.WebRtc:
                            return filters.IncludeWebRtcLogs;
                        case LogContext.WhatsApp:
                            return filters.IncludeWhatsAppLogs;
                        case LogContext.Ndi:
                            return filters.IncludeNdiLogs;
                        default: return false;
                    }
                })
                .Where(m =>
                {
                    // Only PBX-context messages are tested against the regex; other contexts pass
                    // this stage unchanged.
                    if (filters.ExcludePbxRegisterLogs && m.Context == LogContext.Pbx)
                    {
                        return !IsPbxRegisterMessage(m.Message);
                    }

                    return true;
                });
        }

        private static bool IsPbxRegisterMessage(string message)
        {
            if (string.IsNullOrEmpty(message))
            {
                return false;
            }
            return PbxRegisterMessageRegex.IsMatch(message);
        }

        private static LogContext GetLogContext(LogEvent logEvent)
        {
            // A string property renders with surrounding double quotes, so they are trimmed before
            // the case-sensitive Enum.TryParse. A missing or unparsable "context" property falls
            // back to Global.
            if (logEvent.Properties.TryGetValue("context", out var logContext) && Enum.TryParse(logContext.ToString().Trim('"'), out LogContext result))
            {
                return result;
            }
            return LogContext.Global;
        }

        /// <summary>
        /// Turns the context into the display label used in formatted log lines; events without a
        /// known context show as "Global".
        /// </summary>
        private static string GetLogContextString(LogEvent logEvent)
        {
            switch (GetLogContext(logEvent))
            {
                case LogContext.Global:
                    return "Global";
                case LogContext.Ndi:
                    return "NDI";
                case LogContext.Pbx:
                    return "PBX";
                case LogContext.WebRtc:
                    return "WebRTC";
                case LogContext.Teams:
                    return "MS Teams";
                case LogContext.WhatsApp:
                    return "WhatsApp";
                default:
                    return "";
            }
        }
    }
}
