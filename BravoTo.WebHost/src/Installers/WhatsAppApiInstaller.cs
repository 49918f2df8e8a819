/*
 * Binds the WhatsAppApi configuration section to WhatsAppApiOptions and registers the webhook
 * registrar as scoped, with one instance per request or created scope.
 */
using BravoTo.Module.Common.Models;
using BravoTo.WebHost.Services;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace BravoTo.WebHost.Installers
{
    public class WhatsAppApiInstaller : IInstaller
    {
        public void InstallServices(IServiceCollection services, IConfiguration configuration)
        {
            services.Configure<WhatsAppApiOptions>(configuration.GetSection("WhatsAppApi"));
            services.AddScoped<WhatsAppWebhookRegistrar>();
        }
    }
}
