/*
 * Makes the static Serilog logger injectable as ILogger, along with the log level switcher.
 * Log.Logger is read when this runs, so it must be configured before this.
 */
using BravoTo.WebHost.Services;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Serilog;

namespace BravoTo.WebHost.Installers
{
    public class LoggingInstaller : IInstaller
    {
        public void InstallServices(IServiceCollection services, IConfiguration configuration)
        {
            services.AddSingleton<ILogger>(Log.Logger);
            services.AddSingleton<DynamicLogLevelSwitcher>();
        }
    }
}
