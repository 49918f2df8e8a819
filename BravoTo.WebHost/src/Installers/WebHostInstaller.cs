/*
 * Registers the application's own services. Most are singletons shared for the life of the
 * process, and the transient ones are built anew each time they are resolved. A singleton that
 * takes a transient keeps that one instance for good.
 */
using BravoTo.WebHost.Services;
using BravoTo.WebHost.Services.Configuator;
using BravoTo.WebHost.Services.HybridClientsStatusInfo;
using BravoTo.WebHost.Services.InvitationTool;
using BravoTo.WebHost.Services.InvitationToolLicense;
using BravoTo.WebHost.Services.Monitoring;
using BravoTo.WebHost.Services.StatusInfo;
using BravoTo.WebHost.Services.VideoStreaming;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace BravoTo.WebHost.Installers
{
    public class WebHostInstaller : IInstaller
    {
        public void InstallServices(IServiceCollection services, IConfiguration configuration)
        {
            services.AddTransient<IAppVersionService, AppVersionService>();
            services.AddSingleton<ICollaborationServerConfiguration, CollaborationServerConfiguration>();
            services.AddSingleton<WebUiClientsUpdater>();
            services.AddTransient<ICollaborationServerHybridDeviceStatusInfo, CollaborationServerHybridDeviceStatusInfo>();
            services.AddSingleton<CallStatisticsClientObserver>();
            services.AddSingleton<IHybridClientsStatusInfo, HybridClientsStatusInfo>();
            services.AddSingleton<InvitationToolLicenseRecorder>();
            services.AddSingleton<InvitationToolConnectionStatus>();
            services.AddSingleton<MsTeamsCertificateValidator>();
            // Both checks are registered under IMonitorCheck. Injecting IEnumerable<IMonitorCheck>
            // gives both in registration order, while a single IMonitorCheck gives the one
            // registered last.
            services.AddSingleton<IMonitorCheck, MsTeamsCertificateMonitorCheck>();
            services.AddSingleton<IMonitorCheck, EmailSenderSecretExpirationMonitorCheck>();
            services.AddSingleton<MonitoringService>();
            services.AddSingleton<HybridVideoWebRtcManager>();
            services.AddSingleton<WebRtcConnectionManager>();
            services.AddTransient<IWebRtcLinkEncryptionService, WebRtcLinkEncryptionService>();
        }
    }
}
