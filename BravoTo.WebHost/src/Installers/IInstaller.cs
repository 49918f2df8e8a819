/*
 * Contract for units that each register their own services, given the app configuration.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Configuration;

namespace BravoTo.WebHost.Installers
{
  public interface IInstaller
  {
    void InstallServices(IServiceCollection services, IConfiguration configuration);
  }
}
