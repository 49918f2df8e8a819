/*
 * This fixture seeds an SQLite Identity database with three users when it is constructed. It
 * starts the real app lazily on the first use of Services or Client. config.json is written only
 * while the host is being built, so a test can change SmtpPort before that first use. The nested
 * Factory hands host configuration back to Configure, which points the app at the temp folder.
 * Dispose stops the server, releases SQLite pools and removes the folder.
 */
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using System.Net.Http.Json;
using WebRtcInvitationModule.Data;

namespace WebRtcInvitationModule.Tests;

/// <summary>
/// The tool as Program.cs builds it, on Kestrel at a loopback port, against a config.json and an SQLite Identity
/// database (roles Administrator and WebRtcToolUser) made in a temp folder that is also the content root.
/// </summary>
public sealed class ToolHost : IDisposable
{
    public const string AdminPassword = "Admin-Pass1";
    public const string ToolPassword = "Tool-Pass1";
    public const string PlainPassword = "Plain-Pass1";

    /// <summary>
    /// Each instance gets its own temp folder, so separate fixtures do not share config, data or
    /// database files.
    /// </summary>
    public string Dir { get; } = Directory.CreateTempSubdirectory("webrtc-tool-").FullName;
    public string ConfigPath => Path.Combine(Dir, "config.json");
    public string DataPath => Path.Combine(Dir, "webrtc-invitation-data.json");

    /// <summary>SMTP port written into the e-mail sender of devA studio 1.</summary>
    public int SmtpPort { get; set; } = 25;

    /// <summary>
    /// This stays null until App is first read.
    /// </summary>
    private Factory? _factory;

    public ToolHost()
    {
        SeedIdentity(Path.Combine(Dir, "GarvidexBravoToDb.db"));
    }

    private Factory App
    {
        get
        {
            // Because the server is built here, changes to SmtpPort after the first Client or
            // Services call never reach config.json.
            if (_factory == null)
            {
                _factory = new Factory(this);
                // With Kestrel enabled, the server has to be started explicitly before clients or
                // services are used.
                _factory.StartServer();
            }
            return _factory;
        }
    }

    public IServiceProvider Services => App.Services;

    public HttpClient Client() => App.CreateClient();

    private sealed class Factory : WebApplicationFactory<Program>
    {
        private readonly ToolHost _host;

        public Factory(ToolHost host)
        {
            _host = host;
            // Port 0 lets the operating system pick a free port.
            UseKestrel(0);
        }

        protected override void ConfigureWebHost(IWebHostBuilder builder) => _host.Configure(builder);
    }

    /// <summary>
    /// In the config, devA studio 1 has a WebRtc caller line and a local e-mail sender on SmtpPort.
    /// The $$$ raw string interpolates only triple braces, so JSON braces stay literal.
    /// </summary>
    private void Configure(IWebHostBuilder builder)
    {
        // devA carries a licence string that does not decrypt to a payload, devB none at all.
        File.WriteAllText(ConfigPath, $$$"""
        {"Config":{
          "WebRtc":{"Settings":{"BaseUrl":"https://guests.example.test"},"InvitationTemplates":[{"id":"legacy1","name":"From MCS"}]},
          "HybridDevices":[
            {"Id":"devA","DeviceName":"Hybrid A","DeviceType":5,"InvitationToolLicenseEnc":"00112233445566778899AABBCCDDEEFF1234"},
            {"Id":"devB","DeviceName":"Hybrid B","DeviceType":2}],
          "HybridZoneConfigurations":[{"HybridDeviceId":"devA","ZoneId":1,"ZoneName":"News",
            "Studios":[{"Studio":1,"Name":"Studio One","CallerLines":[{"Line":3,"Label":"Web guest","WebRtc":true}]}]}],
          "EmailSenderConfigs":[{"HybridDeviceId":"devA","Studio":1,"EmailDisplayName":"Studio One","EmailAddress":"studio@example.test",
            "SmtpServer":"127.0.0.1","SmtpServerPort":{{{SmtpPort}}},"UseAuthentication":false,"CheckCertificateRevocation":false}]
        }}
        """);
        builder.UseSetting("McsConfigPath", ConfigPath);
        builder.UseSetting("McsApiUrl", "");
        // Files the app places relative to its content root, such as the data file that DataPath
        // reads, land in Dir.
        builder.UseContentRoot(Dir);
        builder.UseEnvironment("Development");
    }

    /// <summary>
    /// The login response is returned unchecked, so callers decide whether to assert on it.
    /// </summary>
    public static Task<HttpResponseMessage> Login(HttpClient client, string username, string password) =>
        client.PostAsJsonAsync("/api/account/login", new { username, password });

    /// <summary>
    /// This method builds its own small service container, separate from the app's, only to create
    /// the schema and users before the app starts. EnsureCreated makes the tables without
    /// migrations. Calls are blocked on synchronously because the constructor cannot await.
    /// </summary>
    private static void SeedIdentity(string dbPath)
    {
        var services = new ServiceCollection();
        services.AddLogging();
        services.AddDbContext<ApplicationDbContext>(o => o.UseSqlite($"Data Source={dbPath}"));
        services.AddIdentityCore<IdentityUser>().AddRoles<IdentityRole>().AddEntityFrameworkStores<ApplicationDbContext>();
        using var provider = services.BuildServiceProvider();
        using var scope = provider.CreateScope();
        scope.ServiceProvider.GetRequiredService<ApplicationDbContext>().Database.EnsureCreated();
        var roles = scope.ServiceProvider.GetRequiredService<RoleManager<IdentityRole>>();
        var users = scope.ServiceProvider.GetRequiredService<UserManager<IdentityUser>>();
        // admin gets Administrator, tool gets WebRtcToolUser, and plain gets no role. Each role
        // name appears once, so each role is created once.
        foreach (var (name, password, role) in new[] { ("admin", AdminPassword, "Administrator"), ("tool", ToolPassword, "WebRtcToolUser"), ("plain", PlainPassword, null) })
        {
            if (role != null)
                roles.CreateAsync(new IdentityRole(role)).GetAwaiter().GetResult();
            var user = new IdentityUser(name);
            users.CreateAsync(user, password).GetAwaiter().GetResult();
            if (role != null)
                users.AddToRoleAsync(user, role).GetAwaiter().GetResult();
        }
    }

    public void Dispose()
    {
        _factory?.Dispose();
        // Pooled connections keep the database file open, so they must be released before the
        // folder can be deleted.
        SqliteConnection.ClearAllPools();
        // A file that is still locked does not fail teardown; the folder may then stay behind.
        try { Directory.Delete(Dir, true); } catch (IOException) { }
    }
}
