using System;
using System.Collections.Generic;
using System.Linq;

namespace BravoTo.WebHost.Models.ApiModels
{
    /// <summary>
    /// A WebRTC call session. Audio is routed only between StartUtc and ExpirationUtc.
    /// </summary>
    public class WebRtcSessionModel
    {
        /// <summary>
        /// Unique Id of the session
        /// </summary>
        public string Id { get; set; }

        /// <summary>
        /// Label/Name of the incoming call
        /// </summary>
        public string Label { get; set; }

        /// <summary>
        /// Description of the session (Not shown to the user)
        /// </summary>
        public string Description { get; set; }

        /// <summary>
        /// Time when the session gets active (received in UTC)
        /// The user can connect before StartUtc (between StartUtc and ExpirationUtc)
        /// </summary>
        public DateTime? StartUtc { get; set; }

        /// <summary>
        /// Time when the session expires (received in UTC)
        /// Neither a expected incoming call nor incoming call audio is routed when the session is expired.
        /// The user can connect before StartUtc (between StartUtc and ExpirationUtc)
        /// </summary>
        public DateTime? ExpirationUtc { get; set; }

        /// <summary>
        /// Device name of the destination caller line (If device name is wrong/empty it gets routed to first device with studio)
        /// </summary>
        public string DeviceName { get; set; }

        /// <summary>
        /// Studio Number of the destination caller line (Can be -1 if not studios are configured, or 0 for the "All" studio)
        /// </summary>
        public int Studio { get; set; }

        /// <summary>
        /// WebRTC Link of the client (add the parameter with your link)
        /// </summary>
        public string Link { get; set; }

        /// <summary>
        /// Fullname of the person who will receive the call
        /// </summary>
        public string FullName { get; set; }

        /// <summary>
        /// FirstName of the person who will receive the call
        /// </summary>
        public string FirstName { get; set; }

        /// <summary>
        /// LastName of the person who will receive the call
        /// </summary>
        public string LastName { get; set; }

        /// <summary>
        /// Email of the person who will receive the call
        /// </summary>
        public string Email { get; set; }

        /// <summary>
        /// Add a video feed to the destination
        /// </summary>
        public bool VideoSupport { get; set; }

        /// <summary>
        /// Activate the dual channel audio channel on the CS side.
        /// 
        /// The destination caller lines audio becomes the first channel on the client PC
        /// The microphone can be moved to the second audio channel by the user
        /// </summary>
        public bool ActivateDualChannelAudio { get; set; }

        /// <summary>
        /// Label for the channel one on the client HTML page.
        /// </summary>
        public string DualChannelAudioChannel1Label { get; set; }

        /// <summary>
        /// Label for the channel two on the client HTML page.
        /// </summary>
        public string DualChannelAudioChannel2Label { get; set; }

        /// <summary>
        /// The client can connect multiple time with the same session parameters
        /// </summary>
        public bool AllowMultipleConnections { get; set; }

        /// <summary>
        /// Specifies enabling a talkback audio channel and which audio channel the destination caller should be sent in Talkback
        /// Set this to -2 to disable talkback
        /// Set this to -1 to enable talkback and send in unselected channels status, 
        /// 0..47 talkback is enabled and is sent with a selected channel
        /// All other values disable the talkback
        /// </summary>
        public int TalkbackChannel { get; set; }

        /// <summary>
        /// Specifies talkback audio channel label on the WebRtc client
        /// </summary>
        public string TalkbackLabel { get; set; }

        /// <summary>
        /// Specifies which talkback audio channels are selected on the default
        /// </summary>
        public int TalkbackSliderValue { get; set; }

        /// <summary>
        /// Defaults to an empty sequence, not null. A caller that explicitly sends null can still
        /// set it to null.
        /// </summary>
        public IEnumerable<int> AccountIndices { get; set; } = Enumerable.Empty<int>();
    }
}
