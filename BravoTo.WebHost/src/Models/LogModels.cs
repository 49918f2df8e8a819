/*
 * Shapes the data of the log viewer. LogFileOverview is one row of the file list. LogFile is one
 * page of messages from a file, with its counts per level and a page count. LogFilters selects
 * which contexts are included. PbxLogFile holds the recorded SIP messages.
 */
using BravoTo.Module.Core.Models;
using Serilog.Events;

namespace BravoTo.WebHost.Models
{
    public class LogFileOverview
    {
        public string Name { get; set; }
        public DateTime Date { get; set; }
        public int MessageCount { get; set; }
        public int ErrorMessageCount { get; set; }
        public int WarningMessageCount { get; set; }
    }

    public class LogFile
    {
        public string Name { get; set; }
        public DateTime Date { get; set; }
        /// <summary>
        /// Only the messages of the requested page.
        /// </summary>
        public IEnumerable<LogMessage> Messages { get; set; }
        /// <summary>
        /// Counts for the whole file, alongside the paged Messages.
        /// </summary>
        public int TotalMessageCount { get; set; }
        public int FatalMessageCount { get; set; }
        public int ErrorMessageCount { get; set; }
        public int WarningMessageCount { get; set; }
        public int InfoMessageCount { get; set; }
        public int DebugMessageCount { get; set; }
        public int VerboseMessageCount { get; set; }
        public int PageCount { get; set; }
    }

    public class LogMessage
    {
        public DateTime Time { get; set; }
        public LogEventLevel Level { get; set; }
        public string Message { get; set; }
        /// <summary>
        /// The context a logger tagged the entry with, such as WEBRTC in the WebRTC hub.
        /// </summary>
        public LogContext Context { get; set; }
    }

    public class LogFilters
    {
        /// <summary>
        /// Every context defaults to included and register logs are not excluded. A new LogFilters
        /// therefore shows every message.
        /// </summary>
        public bool IncludeGlobalLogs { get; set; } = true;
        public bool IncludePbxLogs { get; set; } = true;
        public bool IncludeTeamsLogs { get; set; } = true;
        public bool IncludeWebRtcLogs { get; set; } = true;
        public bool IncludeWhatsAppLogs { get; set; } = true;
        public bool IncludeNdiLogs { get; set; } = true;
        public bool ExcludePbxRegisterLogs { get; set; }
    }

    /// <summary>
    /// The SIP messages the PBX recorder has kept since RecordingStart.
    /// </summary>
    public class PbxLogFile
    {
        public IEnumerable<string> Messages { get; set; }
        public DateTime RecordingStart { get; set; }
    }
}
