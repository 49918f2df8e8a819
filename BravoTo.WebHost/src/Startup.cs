/*
 * Registers the application's services and builds the request pipeline. Localization, CORS and
 * static files come first, then a gate that sends requests to initial setup while it is required,
 * then authentication, a sign-out rewrite, MVC, and endpoint routing for four SignalR hubs.
 * Lifetime callbacks log the process id on start, stopping and stop. On start, the collaboration
 * configuration is initialized and the WhatsApp tool gets its options and API key resolver, both
 * now and whenever such a tool is added later.
 */
using System;
using System.Diagnostics;
using Serilog;
using BravoTo.WebHost.Extensions;
using BravoTo.WebHost.Installers;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Rewrite;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using BravoTo.WebHost.Services.Configuator;
using BravoTo.WebHost.Services.InvitationToolLicense;
using BravoTo.WebHost.Services.InvitationTool;
using BravoTo.WebHost.Hubs;
using Microsoft.AspNetCore.Localization;
using BravoTo.WebHost.Services;
using BravoTo.WebHost.Services.Monitoring;
using BravoTo.Module.Common.Models;
using BravoTo.Module.Core.Models;
using BravoTo.Module.Core.CollaborationTools;

namespace BravoTo.WebHost
{
    public class Startup
    {
        /// <summary>
        /// Kept because the lifetime callbacks run after Configure returns and still need
        /// ApplicationServices to resolve services.
        /// </summary>
        private IApplicationBuilder _app;

        public Startup(IConfiguration configuration)
        {
            Configuration = configuration;
        }

        public IConfiguration Configuration { get; }

        // This method gets called by the runtime. Use this method to add services to the container.
        public void ConfigureServices(IServiceCollection services)
        {
            services.InstallServicesInAssembly(Configuration);
        }

        // This method gets called by the runtime. Use this method to configure the HTTP request pipeline.
        public void Configure(
            IApplicationBuilder app, 
            IApplicationLifetime appLifeTime, 
            IHostingEnvironment env, 
            ILoggerFactory loggerFactory, 
            ICollaborationServerConfiguration collaborationServerConfig, 
            WebUiClientsUpdater signalRClientsUpdater, 
            InvitationToolLicenseRecorder invitationToolLicenseRecorder, 
            InvitationToolConnectionStatus invitationToolConnectionStatus,
            DynamicLogLevelSwitcher logLevelSwitcher,
            MsTeamsCertificateValidator msTeamsCertificateValidator,
            MonitoringService monitoringService,
            FirstRunSetupService firstRunSetup)
        {
            // Each Configure parameter is resolved from the service container when this runs, so
            // services such as DynamicLogLevelSwitcher are created here at startup.
            _app = app;
            appLifeTime.ApplicationStarted.Register(() => OnAppStart(collaborationServerConfig));
            appLifeTime.ApplicationStopping.Register(OnAppStopping);
            appLifeTime.ApplicationStopped.Register(OnAppStopped);

            // Swagger, the developer exception page and browser link exist only in Development;
            // other environments get HSTS instead.
            if (env.IsDevelopment())
            {
                app.UseDeveloperExceptionPage();
                app.UseSwagger();
                app.UseBrowserLink();
                app.UseSwaggerUI(c =>
                {
                    c.SwaggerEndpoint("/swagger/v1/swagger.json", "BravoTo");
                });
            }
            else
            {
                app.UseHsts();
            }

            // The first entry is the default, so a request for an unsupported culture such as
            // "fr-FR" is served as "en-US".
            string[] supportedCultures = new[] { "en-US", "de-DE" };
            var localizationOptions = new RequestLocalizationOptions()
                                        .SetDefaultCulture(supportedCultures[0])
                                        .AddSupportedCultures(supportedCultures)
                                        .AddSupportedUICultures(supportedCultures);

            app.UseRequestLocalization(localizationOptions);
            app.UseCors();
            // Static files are served before the setup gate, so assets load even while setup is
            // required.
            app.UseStaticFiles();

            app.Use(async (context, next) =>
            {
                // StartsWithSegments matches whole segments: "/Identity/Account/InitialSetup/Step"
                // passes, while "/Identity/Account/InitialSetupX" is redirected. The gate runs
                // before authentication, so it also applies to anonymous requests.
                if (firstRunSetup.IsSetupRequired)
                {
                    if (!context.Request.Path.StartsWithSegments("/Identity/Account/InitialSetup"))
                    {
                        context.Response.Redirect("/Identity/Account/InitialSetup");

                        // Returning without calling next ends the pipeline with the redirect.
                        return;
                    }
                }

                await next();
            });
            
            app.UseAuthentication();
            app.UseRewriter(new RewriteOptions().Add(context =>
            {
                if (context.HttpContext.Request.Path == "/AzureAD/Account/SignedOut")
                {
                    // This quick hack is required to redirect to index instead of /Account/SignedOut pages
                    // which don't exist in this case.
                    context.HttpContext.Response.Redirect("/");
                    // EndResponse stops the pipeline here, so MVC never handles this path.
                    context.Result = RuleResult.EndResponse;
                }
            }));

            app.UseMvc(routes =>
            {
                // With this template, "/" runs Home.Index, and "/Calls/Details/5" runs action
                // Details on controller Calls with id 5.
                routes.MapRoute(
                    name: "default",
                    template: "{controller=Home}/{action=Index}/{id?}");
            });

            app.UseRouting();
            app.UseAuthorization();
            app.UseEndpoints(routes =>
            {
                routes.MapHub<NotificationHub>("/notificationHub");
                routes.MapHub<HybridVideoWebRtcSignalingHub>("/hybridVideoWebRtcSignalingHub");
                routes.MapHub<WebRtcHub>("/webRtcHub");
                routes.MapHub<StudioHub>("/studioHub");
            });
        }


        private void OnAppStart(ICollaborationServerConfiguration collaborationServerConfig)
        {
            var thisProcess = Process.GetCurrentProcess();
            Log.Logger.Information("{productName} instance started! PID={pid}", "BravoTo", thisProcess.Id);

            // Wait blocks the started callback until Initialize completes, so the collaboration
            // server is resolved and WhatsApp is configured only afterwards; a failure in
            // Initialize is thrown from this callback.
            collaborationServerConfig.Initialize().Wait();

            var collaborationServer = _app.ApplicationServices.GetRequiredService<Module.Core.App.CollaborationServer>();

            // This configures a WhatsApp tool that already exists. The handler below repeats it
            // for each WhatsApp tool added later and ignores other tool types.
            ConfigureWhatsAppTool(collaborationServer, collaborationServerConfig);

            collaborationServer.CollaborationTools.CollaborationToolAdded += (type) =>
            {
                if (type == CollaborationToolType.WhatsApp)
                    ConfigureWhatsAppTool(collaborationServer, collaborationServerConfig);
            };
        }

        private void ConfigureWhatsAppTool(Module.Core.App.CollaborationServer collaborationServer, ICollaborationServerConfiguration collaborationServerConfig)
        {
            // Without a WhatsApp tool there is nothing to configure, so the method returns
            // quietly.
            if (!collaborationServer.CollaborationTools.TryGetWhatsApp(out CollaborationToolWhatsApp whatsAppTool))
                return;

            whatsAppTool.SetWhatsAppApiOptions(_app.ApplicationServices.GetRequiredService<IOptions<WhatsAppApiOptions>>().Value);
            
            // On each call, the resolver maps the device name to its hybrid device id and loads
            // the WhatsApp settings for that studio. Missing settings or a null ApiKey yield an
            // empty string.
            whatsAppTool.SetApiKeyResolver(async (deviceName, studio) =>
            {
                var deviceId = await collaborationServerConfig.GetHybridDeviceIdFromDeviceName(deviceName);
                var configSettings = await collaborationServerConfig.GetWhatsAppSettings(deviceId, studio, false);

                return configSettings?.ApiKey ?? "";
            });
        }

        private void OnAppStopping()
        {
            var thisProcess = Process.GetCurrentProcess();
            Log.Logger.Information("{productName} instance is stopping... PID={pid}", "BravoTo", thisProcess.Id);
        }

        private void OnAppStopped()
        {
            var thisProcess = Process.GetCurrentProcess();
            Log.Logger.Information("{productName} instance stopped! PID={pid}", "BravoTo", thisProcess.Id);
        }
    }
}
