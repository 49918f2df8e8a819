/*
 * Holds a session description's type and SDP text for signalling.
 */
namespace WebRtcNativeSharp.Models
{
    public class DescriptionEventArgs
    {
        public string Type { get; set; }

        public string Sdp { get; set; }
    }
}
