using BravoTo.WebHost.Services.Configuator;
using Microsoft.AspNetCore.Http;

namespace BravoTo.WebHost.Extensions
{
    /// <summary>
    /// The "block from public URL" security settings: a request counts as coming over a public URL when
    /// its host is the host of one of the configured public server URLs.
    /// </summary>
    public static class CollaborationServerConfigurationExtensions
    {
        public static bool IsBlockApiCall(this ICollaborationServerConfiguration config, HttpRequest request)
        {
            return config.GetSecuritySettings().BlockApiAccessFromPublicUrl && config.IsPublicUrlRequest(request);
        }

        public static bool IsBlockPasswordLogin(this ICollaborationServerConfiguration config, HttpRequest request)
        {
            return config.GetSecuritySettings().BlockPasswordLoginFromPublicUrl && config.IsPublicUrlRequest(request);
        }

        public static bool IsBlockExternalLogin(this ICollaborationServerConfiguration config, HttpRequest request)
        {
            return config.GetSecuritySettings().BlockExternalLoginFromPublicUrl && config.IsPublicUrlRequest(request);
        }

        public static bool IsPublicUrlRequest(this ICollaborationServerConfiguration config, HttpRequest request)
        {
            string requestHost = request.Host.Host;
            if (string.IsNullOrEmpty(requestHost))
                return false;

            return config.GetPublicServerUrls().Any(url =>
                Uri.TryCreate(url, UriKind.Absolute, out Uri uri) && string.Equals(uri.Host, requestHost, StringComparison.OrdinalIgnoreCase));
        }
    }
}
