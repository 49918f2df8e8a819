using System;


namespace BravoTo.Module.Core.Models
{
    [Serializable]
    public enum MsTeamsConnectState
    {
        /// <summary>
        /// Lifecycle of the Teams service configuration.
        /// </summary>
        NOT_CONFIGURED,
        CONFIG_ERROR,
        INITIALIZING,
        INITIALIZED,

        // Names the web host uses for the same values
        Ok = INITIALIZED,
        NotConfigured = NOT_CONFIGURED,
        InvalidConfiguration = CONFIG_ERROR
    }
}
