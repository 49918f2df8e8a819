/*
 * Carries received 16-bit audio samples and the native byte count.
 */
namespace WebRtcNativeSharp.Models
{
    public class AudioEventArgs
    {
        public short[] Data { get; set; }

        public int Size { get; set; }
    }
}
