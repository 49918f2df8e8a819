using System;


namespace BravoTo.Module.Core.Models
{
    [Serializable]
    public enum CallEndedReason
    {
        /// <summary>
        /// Why a call ended; marked serializable so it can cross process boundaries.
        /// </summary>
        Normal,
        NoPbxClientAvailable,
        PbxClientRemoved,
        Unknown,
        Error,

        // Name the web host uses for the same value
        NoPbxAccount = NoPbxClientAvailable
    }
}
