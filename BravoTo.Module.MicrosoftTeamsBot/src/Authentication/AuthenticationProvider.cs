using Microsoft.Graph.Communications.Client.Authentication;
using Microsoft.Graph.Communications.Common.Telemetry;
using Microsoft.Identity.Client;

namespace BravoTo.Module.MicrosoftTeamsBot.Authentication
{
    /// <summary>
    /// Outbound requests to Graph get a client-credential token of the bot's app registration
    /// (MSAL, app id and secret, for the request's tenant or else the bot's own tenant). Inbound
    /// Teams callbacks are accepted only with a bearer token issued to this app id by the calling
    /// service, checked against the signing keys of its OpenID configuration.
    /// </summary>
    public class AuthenticationProvider : DefaultAuthenticationProvider
    {
        public AuthenticationProvider(string appName, string appId, string appSecret, string tenantId, IGraphLogger logger)
            : base(appId, new MsalTokenProvider(CreateClientApplication(appName, appId, appSecret, tenantId)), logger)
        {
        }

        private static IConfidentialClientApplication CreateClientApplication(string appName, string appId, string appSecret, string tenantId)
        {
            return ConfidentialClientApplicationBuilder.Create(appId)
                .WithClientName(appName)
                .WithClientSecret(appSecret)
                .WithTenantId(tenantId)
                .Build();
        }
    }
}
