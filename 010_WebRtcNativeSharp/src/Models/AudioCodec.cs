namespace WebRtcNativeSharp.Models {
    /// <summary>
    /// Members take implicit values from zero, so reordering renumbers them.
    /// </summary>
    public enum AudioCodec {
        UNKNOWN,
        G711,
        G722,
        OPUS,
        RED
    }
}
