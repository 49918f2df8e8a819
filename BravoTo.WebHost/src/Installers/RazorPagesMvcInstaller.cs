/*
 * Sets up the web layer. SignalR gets a per-client invocation limit on the WebRTC hub, CORS takes
 * its origins from configuration, and feature flags and localization are added. MVC and Razor
 * Pages run under legacy routing, every non-area page requires a signed-in user, and short URLs
 * point to existing pages. Request cultures are limited to US English and German, with English as
 * the default.
 */
using System.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Cors.Infrastructure;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.FeatureManagement;

namespace BravoTo.WebHost.Installers
{
    public class RazorPagesMvcInstaller : IInstaller
    {
        public void InstallServices(IServiceCollection services, IConfiguration configuration)
        {
            // A guest's JoinCall lasts until the studio line answers; its EndCall must not queue behind it.
            services.AddSignalR().AddHubOptions<Hubs.WebRtcHub>(options => options.MaximumParallelInvocationsPerClient = 2);
            // AllowCredentials cannot be combined with allowing any origin, so origins have to be
            // listed under Cors:AllowedOrigins. An empty section gives an empty list, and
            // cross-origin calls are then refused.
            services.AddCors(options =>
            {
                options.AddDefaultPolicy(
                    policy => policy
                        .AllowAnyHeader()
                        .AllowAnyMethod()
                        .WithOrigins(configuration.GetSection("Cors:AllowedOrigins").GetChildren().Select(c => c.Value).ToArray())
                        .AllowCredentials());
            });
            services.AddFeatureManagement();
            services.AddHttpContextAccessor();
            services.AddLocalization(options => options.ResourcesPath = "Resources");
            // With endpoint routing off, routes come from the MVC route table. The Suffix format
            // finds localized views by a culture suffix in the file name, such as
            // Index.de-DE.cshtml.
            services.AddMvc(options => options.EnableEndpointRouting = false).AddWebApiConventions().AddViewLocalization(Microsoft.AspNetCore.Mvc.Razor.LanguageViewLocationExpanderFormat.Suffix)
                .SetCompatibilityVersion(CompatibilityVersion.Version_2_1).AddRazorPagesOptions(options =>
                {
                    // Authorizing the root folder puts every page outside an area behind login.
                    // Pages in the Identity area, such as Login, are not covered by this
                    // convention.
                    options.Conventions.AuthorizeFolder("/");
                    // Each AddPageRoute adds a second URL for a page, so "/Configuration" opens
                    // the Pbx page while "/Configuration/Pbx" still works.
                    options.Conventions.AddPageRoute("/Configuration/Pbx", "/Configuration");
                    options.Conventions.AddPageRoute("/Configuration/HybridDevices/ConfiguredDevices", "/Configuration/Devices");
                    options.Conventions.AddPageRoute("/Administration/ImportExport", "/Administration");
                    options.Conventions.AddPageRoute("/LoginManagement/Users", "/LoginManagement");
                    options.Conventions.AddPageRoute("/Account/Profile", "/Account");
                    // Menu entries without a page of their own open the Identity UI's pages that do their job.
                    options.Conventions.AddAreaPageRoute("Identity", "/Account/Manage/ChangePassword", "/Account/Password");
                    options.Conventions.AddAreaPageRoute("Identity", "/Account/Manage/TwoFactorAuthentication", "/Account/TwoFactorAuthentication");
                    options.Conventions.AddAreaPageRoute("Identity", "/Account/Manage/ExternalLogins", "/LoginManagement/ExternalAuth");
                });

            // Culture
            services.Configure<RequestLocalizationOptions>(options =>
            {
                // The first entry is the default, so a request that names no supported culture is
                // served in en-US.
                var supportedCultures = new[] { "en-US", "de-DE" };
                options.SetDefaultCulture(supportedCultures[0])
                       .AddSupportedCultures(supportedCultures)
                       .AddSupportedUICultures(supportedCultures);
            });
        }
    }
}
