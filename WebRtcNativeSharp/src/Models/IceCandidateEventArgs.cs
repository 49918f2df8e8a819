/*
 * Holds one ICE candidate: media id, m-line index and SDP text.
 */
namespace WebRtcNativeSharp.Models
{
    public class IceCandidateEventArgs
    {
        public string SdpMid { get; set; }

        public int SdpMLineIndex { get; set; }

        public string Sdp { get; set; }
    }
}
