using WebRtcNativeSharp.Models;

namespace BravoTo.WebHost.Models
{
    /// <summary>
    /// A hybrid PC client connected to the video signaling hub.
    /// </summary>
    public class HybridClientInfo
    {
        public string ConnectionId { get; set; }
        public string DeviceName { get; set; }
        public string ClientName { get; set; }
        public List<short> RegisteredLines { get; set; }
    }

    public class HybridClientConnectionStats
    {
        public string ConnectionId { get; set; }
        public short LineIndex { get; set; }
        public bool IsRxStreamReserved { get; set; }
        public bool IsRxStreamBlocked { get; set; }
        public WebRtcStats Stats { get; set; }
    }

    /// <summary>
    /// Data rates in bits per second, pushed to the dashboard every second.
    /// </summary>
    public class DataRatesUpdate
    {
        public long PbxAudioSendRate { get; set; }
        public long PbxAudioReceiveRate { get; set; }
        public long TeamsAudioReceiveRate { get; set; }
        public long TeamsVideoReceiveRate { get; set; }
        public long WebRtcAudioReceiveRate { get; set; }
        public long WebRtcVideoReceiveRate { get; set; }
    }
}
