using System;


namespace BravoTo.Module.Core.Models
{
    [Serializable]
    public enum CollaborationToolType
    {
        /// <summary>
        /// Collaboration tool a call comes from.
        /// </summary>
        TEAMS,
        WEBRTC,
        WHATSAPP,

        // Names the web host uses for the same values
        Teams = TEAMS,
        WebRtc = WEBRTC,
        WhatsApp = WHATSAPP,
        WebRtcBrowserConnection = WEBRTC
    }
}
