namespace WebRtcNativeSharp.Models {
    /// <summary>
    /// Members take implicit values from zero, so reordering renumbers them.
    /// </summary>
    public enum AudioCodec {
        UNKNOWN,
        G711,
        G722,
        OPUS,
        RED,
        G711PCMA,

        // Name callers use for the same codec
        G711PCMU = G711
    }
}
