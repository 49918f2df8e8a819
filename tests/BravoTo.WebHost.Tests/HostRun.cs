/*
 * Builds and starts the web host in-process through `Program.CreateWebHostBuilder`, with port 0
 * and a content root whose SQLite file and config.json belong to this run only. The database
 * initialise and seed steps and the first-run flag are set before `StartAsync`. By default the
 * admin user is then created so tests can log in at once. The instance exposes a client, the
 * service provider and the configuration service. Static helpers supply content roots, free ports
 * and decrypted API reads. `DisposeAsync` stops the host and clears the collaboration server.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading.Tasks;
using BravoTo.Module.Common.Crypt;
using BravoTo.Module.Core.App;
using BravoTo.WebHost.Areas.Identity.Data;
using BravoTo.WebHost.Services;
using BravoTo.WebHost.Services.Configuator;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.DependencyInjection;

namespace BravoTo.WebHost.Tests
{
    /// <summary>
    /// The web host as Program builds it (Program.CreateWebHostBuilder and the database steps of Main),
    /// on a free loopback port, with its content root (config.json, Identity database) in a folder of its own.
    /// </summary>
    internal sealed class HostRun : IAsyncDisposable
    {
        public IWebHost Host { get; }
        public string ContentRoot { get; }
        public HttpClient Client { get; }

        private HostRun(IWebHost host, string contentRoot)
        {
            Host = host;
            ContentRoot = contentRoot;
            // With port 0 the bound address is known only after the host has started, so the
            // constructor must run after `StartAsync`.
            string address = host.ServerFeatures.Get<IServerAddressesFeature>().Addresses.First();
            Client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = true, CookieContainer = new CookieContainer() })
            {
                BaseAddress = new Uri(address)
            };
        }

        public static string NewContentRoot()
        {
            // The GUID in format `N` has no dashes and makes each folder unique.
            string dir = Path.Combine(Path.GetTempPath(), "bravoto-webhost-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            // Only appsettings.json is copied. The host creates config.json and the database file
            // in the folder itself.
            File.Copy(Path.Combine(AppContext.BaseDirectory, "appsettings.json"), Path.Combine(dir, "appsettings.json"));
            return dir;
        }

        /// <summary>Settings are further command-line arguments ("--Section:Key", value).</summary>
        public static async Task<HostRun> Start(string contentRoot = null, bool completeFirstRun = true, string[] settings = null)
        {
            // Passing the folder of an earlier run reuses its config.json and database.
            contentRoot ??= NewContentRoot();
            IWebHost host = Program.CreateWebHostBuilder(new[]
            {
                "--urls", "http://127.0.0.1:0",
                "--contentRoot", contentRoot,
                "--ConnectionStrings:SqliteConnection", $"Data Source={Path.Combine(contentRoot, "GarvidexBravoToDb.db")}"
            }.Concat(settings ?? Array.Empty<string>()).ToArray());

            // The same steps as Program.Main before host.Run().
            using (var scope = host.Services.CreateScope())
            {
                var dbInitialiser = scope.ServiceProvider.GetService<ApplicationDbContextInitialiser>();
                await dbInitialiser.Initialise();
                await dbInitialiser.SeedAsync();
                // The flag lives on the `FirstRunSetupService` resolved from the root provider,
                // and it is set from the database state before the host starts.
                host.Services.GetRequiredService<FirstRunSetupService>().IsSetupRequired = await dbInitialiser.IsFirstRunRequiredAsync();
            }

            await host.StartAsync();
            var run = new HostRun(host, contentRoot);
            // With `completeFirstRun` false the flag stays set, so a test can go through the
            // initial setup pages itself.
            if (completeFirstRun && run.Services.GetRequiredService<FirstRunSetupService>().IsSetupRequired)
            {
                using var scope = host.Services.CreateScope();
                // The assertion fails the test if creating the admin user returns an unsuccessful
                // result.
                Assert.True((await scope.ServiceProvider.GetRequiredService<ApplicationDbContextInitialiser>().CreateAdminUserAsync(AdminPassword)).Succeeded);
                // Clearing the flag stops the pages from redirecting to the initial setup.
                run.Services.GetRequiredService<FirstRunSetupService>().IsSetupRequired = false;
            }
            return run;
        }

        public const string AdminPassword = "Adm1n-Passw0rd!";

        public IServiceProvider Services => Host.Services;

        public ICollaborationServerConfiguration Configuration => Services.GetRequiredService<ICollaborationServerConfiguration>();

        public CollaborationServer CollaborationServer => Services.GetRequiredService<CollaborationServer>();

        /// <summary>The Web API answers VERSION_1 bodies encrypted with the helper's placeholder key.</summary>
        public static async Task<string> GetApi(HttpClient client, string pathAndQuery)
        {
            var response = await client.GetAsync(pathAndQuery);
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            string body = await response.Content.ReadAsStringAsync();
            // The body is a JSON string literal. It is deserialized to its text, and that text is
            // decrypted to the JSON payload.
            string json = new AesCryptoBox("<AES_KEY_PLACEHOLDER>").DecryptString(Newtonsoft.Json.JsonConvert.DeserializeObject<string>(body));
            // An empty result fails with the raw body in the message.
            Assert.False(string.IsNullOrEmpty(json), $"{pathAndQuery} answered '{body}'");
            return json;
        }

        public static int FreeUdpPort()
        {
            // Binding to port 0 makes the OS choose a free port. The socket is disposed on return,
            // so the port is released again.
            using var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            return ((IPEndPoint)udp.Client.LocalEndPoint).Port;
        }

        public static int FreeTcpPort()
        {
            // Same approach for TCP: the listener is started to get a port and stopped at once.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// Stops the host. The CollaborationServer is registered as a ready instance, which the container
        /// does not dispose, so its PBX is reset here as the process end would.
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            Client.Dispose();
            // The server is resolved before the host is stopped and disposed, while the provider
            // can still resolve it.
            var server = CollaborationServer;
            await Host.StopAsync();
            // The collaboration tools are removed before the PBX is reset, and both happen after
            // the host has stopped taking requests.
            await server.CollaborationTools.RemoveAllCollaborationTools();
            server.ResetPbx();
            Host.Dispose();
        }
    }
}
