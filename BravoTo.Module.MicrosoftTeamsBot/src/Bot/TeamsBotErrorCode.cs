/*
 * Lists bot failure reasons for setup and media. NO_ERROR is 0 and the rest count up implicitly,
 * so UNKNOWN_ERROR is 10.
 */
namespace BravoTo.Module.MicrosoftTeamsBot.Bot
{
    public enum TeamsBotErrorCode
    {
        NO_ERROR = 0,
        TENANT_ID_NOT_EXISTS,
        APP_ID_NOT_FOUND_IN_TENANT,
        APP_SECRET_WRONG,
        AZURE_CREDENTIALS_WRONG,
        SERVER_URL_NOT_REACHABLE,
        CERT_THUMBPRINT_NOT_FOUND,
        CERT_ADDR_NOT_MATCH_WITH_MEDIA_ADDR,
        LOCAL_MEDIA_PORT_NOT_OPEN,
        MEDIA_PLATFORM_ERROR,
        UNKNOWN_ERROR,

    }
}
