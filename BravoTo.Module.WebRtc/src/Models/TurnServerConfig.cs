/*
 * One TURN server entry; WebRtcNativeClient skips it if any field is empty.
 */
namespace BravoTo.Module.WebRtc.Models
{
    public class TurnServerConfig
    {
        public string TurnServerUrl { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
    }
}
