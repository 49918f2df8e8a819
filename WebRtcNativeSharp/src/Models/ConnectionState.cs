/*
 * Lists peer connection states; New is 0, so unset values read as New.
 */
namespace WebRtcNativeSharp.Models {
    public enum ConnectionState {
        New,
        Connecting,
        Connected,
        Disconnected,
        Failed,
        Closed
    }
}
