// Stand-in for UseBrowserLink() of Microsoft.VisualStudio.Web.BrowserLink, a Visual Studio design-time tool that
// exists only for ASP.NET Core 2.x. Outside Visual Studio it has nothing to connect to, so it adds nothing to the pipeline.
namespace Microsoft.AspNetCore.Builder
{
    public static class BrowserLinkExtensions
    {
        public static IApplicationBuilder UseBrowserLink(this IApplicationBuilder app)
        {
            return app;
        }
    }
}
