/*
 * Wraps one received VideoFrame; PeerConnection reuses a single instance across callbacks.
 */
namespace WebRtcNativeSharp.Models
{
    public class VideoEventArgs
    {
        public VideoFrame Frame { get; set; }
    }
}
