using System;

namespace BravoTo.Module.Core.Models
{
    [Serializable]
    public enum LogContext
    {
        /// <summary>
        /// Log category used to route messages per subsystem.
        /// </summary>
        GLOBAL,
        PBX,
        TEAMS,
        WEBRTC,
        WHATSAPP,
        NDI,
        Api,
        CollaborationServerConfiguration,

        // Names the web host uses for the same values
        Global = GLOBAL,
        Pbx = PBX,
        Teams = TEAMS,
        WebRtc = WEBRTC,
        WhatsApp = WHATSAPP,
        Ndi = NDI
    }
}
