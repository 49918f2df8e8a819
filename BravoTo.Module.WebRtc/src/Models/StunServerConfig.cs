/*
 * STUN server address, used by WebRtcNativeClient only when non-empty.
 */
namespace BravoTo.Module.WebRtc.Models
{
    public class StunServerConfig
    {
        public string StunServerUrl { get; set; }
    }
}
