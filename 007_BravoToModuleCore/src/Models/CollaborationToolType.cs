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
        WHATSAPP
    }
}
