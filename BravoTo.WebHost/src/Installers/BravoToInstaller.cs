/*
 * Builds one CollaborationServer and one TeamsRoutes object during service setup and registers
 * both as singleton instances. The server gets account naming and password patterns plus the
 * current global Serilog logger.
 */
using BravoTo.Module.Core.App;
using BravoTo.Module.Core.Models;
using BravoTo.WebHost.Extensions;
using BravoTo.WebHost.Services;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Serilog;

namespace BravoTo.WebHost.Installers
{
    public class BravoToInstaller : IInstaller
    {
        public void InstallServices(IServiceCollection services, IConfiguration configuration)
        {
            // Install or create GarvidexApplication
            AccountDefaultSettings accountDefaultSettings = new AccountDefaultSettings();
            // The braces are literal text because this string is not interpolated, so the three
            // placeholders stay in the pattern as written.
            accountDefaultSettings.UserNamePattern = "{DeviceName}_Li{AccountIndex}_St{Studio}";
            // Only the decrypted part is evaluated here, once at install time; "{AccountIndex}" is
            // concatenated outside the interpolated string, so it stays a literal placeholder.
            accountDefaultSettings.PasswordPattern = $"{EncryptionService.DecryptString(string.Empty)}" + "{AccountIndex}";

            // Create default TeamsRoutes
            TeamsRoutes teamsRoutes = new TeamsRoutes();
            teamsRoutes.CallRequestRoute = @"/teams/calling/{id}";

            // The server receives whatever Serilog.Log.Logger holds when InstallServices runs, so
            // the global logger should be configured before this installer is called.
            CollaborationServer garvidexApp = new CollaborationServer(accountDefaultSettings, Serilog.Log.Logger);

            services.AddSingleton(garvidexApp);
            services.AddSingleton(teamsRoutes);
        }
    }
}
