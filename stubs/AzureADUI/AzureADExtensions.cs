// Stand-in for Microsoft.AspNetCore.Authentication.AzureAD.UI (AddAzureAD, AzureADOptions), a package no longer served.
// Only what the web host calls: it hands the Azure AD (Entra ID) sign-in on to the served OpenID Connect handler.
using Microsoft.AspNetCore.Authentication.OpenIdConnect;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;

namespace Microsoft.AspNetCore.Authentication.AzureAD.UI
{
    public static class AzureADDefaults
    {
        public const string AuthenticationScheme = "AzureAD";
        public const string DisplayName = "Azure Active Directory";
    }

    public class AzureADOptions
    {
        public string Instance { get; set; }
        public string Domain { get; set; }
        public string TenantId { get; set; }
        public string ClientId { get; set; }
        public string ClientSecret { get; set; }
        public string CallbackPath { get; set; }
        public string SignedOutCallbackPath { get; set; }
        public string CookieSchemeName { get; set; }
        public string OpenIdConnectSchemeName { get; set; } = AzureADDefaults.AuthenticationScheme;
    }

    public static class AzureADAuthenticationBuilderExtensions
    {
        public static AuthenticationBuilder AddAzureAD(this AuthenticationBuilder builder, System.Action<AzureADOptions> configureOptions)
        {
            var azureAd = new AzureADOptions();
            configureOptions(azureAd);

            // Registers only the OpenID Connect handler under OpenIdConnectSchemeName. The real
            // AddAzureAD also adds its own cookie handler and a forwarding policy scheme, so here
            // the cookie scheme that signs the user in has to come from the host's own
            // registration.
            return builder.AddOpenIdConnect(azureAd.OpenIdConnectSchemeName, AzureADDefaults.DisplayName, options =>
            {
                options.Authority = $"{(azureAd.Instance ?? "https://login.microsoftonline.com/").TrimEnd('/')}/{azureAd.TenantId}/v2.0";
                options.ClientId = azureAd.ClientId;
                options.ClientSecret = azureAd.ClientSecret;
                if (!string.IsNullOrEmpty(azureAd.CallbackPath))
                    options.CallbackPath = new PathString(azureAd.CallbackPath);
                if (!string.IsNullOrEmpty(azureAd.SignedOutCallbackPath))
                    options.SignedOutCallbackPath = new PathString(azureAd.SignedOutCallbackPath);
                if (!string.IsNullOrEmpty(azureAd.CookieSchemeName))
                    options.SignInScheme = azureAd.CookieSchemeName;
            });
        }
    }
}
