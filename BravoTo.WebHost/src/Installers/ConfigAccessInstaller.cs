/*
 * Hands the "Config" configuration section and the file name config.json to
 * ConfigureWritable<Config>. It then registers FileMcsConfigBase as the single IMcsConfigBase
 * implementation.
 */
using BravoTo.Module.Configuration;
using BravoTo.Module.Configuration.Configuration.File;
using BravoTo.Module.Configuration.Models;
using BravoTo.WebHost.Extensions;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace BravoTo.WebHost.Installers
{
    public class ConfigAccessInstaller : IInstaller
    {
        public void InstallServices(IServiceCollection services, IConfiguration configuration)
        {
            // Initialize config
            services.ConfigureWritable<Config>(configuration.GetSection("Config"), "config.json");

            // Select configuration type
            services.AddSingleton<IMcsConfigBase, FileMcsConfigBase>();
        }
    }
}
