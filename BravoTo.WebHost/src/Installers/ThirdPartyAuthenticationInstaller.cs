/*
 * Adds Azure AD sign-in only when both the tenant ID and the client ID are configured. The handler
 * signs in through Identity's external cookie, so Identity's external-login flow handles the
 * result.
 */
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.AzureAD.UI;
using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace BravoTo.WebHost.Installers
{
    public class ThirdPartyAuthenticationInstaller : IInstaller
    {
        public void InstallServices(IServiceCollection services, IConfiguration configuration)
        {
            var azureAdConfig = configuration.GetSection("AzureAd");
            string azureAdTenantId = azureAdConfig?.GetValue<string>("TenantId");
            string azureAdClientId = azureAdConfig?.GetValue<string>("ClientId");

            if (!string.IsNullOrEmpty(azureAdTenantId) && !string.IsNullOrEmpty(azureAdClientId))
            {
                services.AddAuthentication().AddAzureAD(options =>
                {
                    configuration.Bind("AzureAd", options);
                    options.CookieSchemeName = IdentityConstants.ExternalScheme;
                });
            }

            // This runs whether or not the handler was added, so AzureADOptions is bound from the
            // AzureAd section in both cases.
            services.Configure<AzureADOptions>(configuration.GetSection("AzureAd"));
        }
    }
}
