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
    }
}
