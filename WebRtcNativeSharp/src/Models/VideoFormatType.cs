/*
 * Lists four video frame formats; I420 is 0, so it is the default.
 */
namespace WebRtcNativeSharp.Models {
    public enum VideoFormatType {
        I420,
        NV12,
        I422,
        UYVY
    }
}
