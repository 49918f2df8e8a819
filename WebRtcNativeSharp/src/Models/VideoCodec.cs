/*
 * Lists video codecs; UNKNOWN is 0, so unset values read as UNKNOWN.
 */
namespace WebRtcNativeSharp.Models {
    public enum VideoCodec {
        UNKNOWN,
        VP8,
        VP9,
        H264
    }
}
