/*
 * Port range that WebRtcNativeClient copies into its connection config when non-null.
 */
namespace BravoTo.Module.WebRtc.Models
{
    public class RtpPortConfig
    {
        public int MinPort { get; set; }
        public int MaxPort { get; set; }
    }
}
