namespace BravoTo.Module.Core.Models
{
    /// <summary>
    /// Zero means connected; every negative value is a disconnected or error state.
    /// </summary>
    public enum TeamsBotRegistrationConnectState : int
    {
        // connected
        CONNECTED = 0,

        // negative = error
        DISCONNECTED = -1,
        UNKNOWN_ERROR = -2,
        INITIALIZING = -3,
        DISCONNECTING = -4,
        TENAND_ID_NOT_EXISTS = -5,
        APP_ID_NOT_FOUND = -6,
        APP_SECRET_WRONG = -7,
        AZURE_CREDENTIALS_WRONG = -8,
        MEDIA_PLATFORM_ERROR = -10,

        // Names the web host uses for the same value
        Connected = CONNECTED,
        Ok = CONNECTED
    }
}
