/*
 * Finds every public, concrete IInstaller in the Startup assembly and lets each add its services.
 * The run order follows reflection order, so installers should not depend on each other's order.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Linq;

namespace BravoTo.WebHost.Installers
{
    public static class InstallerExtensions
    {
        public static void InstallServicesInAssembly(this IServiceCollection services, IConfiguration configuration)
        {
            typeof(Startup).Assembly.ExportedTypes.Where(x => typeof(IInstaller).IsAssignableFrom(x) && !x.IsInterface && !x.IsAbstract)
                            .Select(Activator.CreateInstance).Cast<IInstaller>()
                            .ToList().ForEach(installer => installer.InstallServices(services, configuration));
        }
    }
}
