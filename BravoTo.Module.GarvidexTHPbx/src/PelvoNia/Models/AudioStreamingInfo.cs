namespace BravoTo.Module.PelvoNia.Models
{
    /// <summary>
    /// Audio streaming info (status etc).
    /// </summary>
    public class AudioStreamingInfo
    {
        /// <summary>
        /// Audio status.
        /// </summary>
        public LineAudioStatus AudioStatus { get; set; }

        /// <summary>
        /// Audio status (UDP package value).
        /// </summary>
        public int AudioStatusValue { get; set; }

        /// <summary>
        /// Is talkback active.
        /// </summary>
        public bool TalkbackActive { get; set; }

        /// <summary>
        /// Talkback channel.
        /// </summary>
        public int TalkbackChannel { get; set; }

        /// <summary>
        /// Talkback slider value.
        /// </summary>
        public int TalkbackSlider { get; set; }
    }
}
