/*
 * Builds the web host with Serilog logging, then prepares the database in a service scope before
 * the host starts serving. Logging is configured during the build: a shared level switch starts at
 * Warning, and events go to rolling compact-JSON files, to the console, and to Elasticsearch when
 * a URI is configured. Main initialises the database, seeds it, then asks it whether first-run
 * admin setup is needed and stores the answer on FirstRunSetupService. The two helpers at the end
 * read debug hosting ports and a certificate name from configuration, and look up a certificate by
 * subject name.
 */
using BravoTo.WebHost.Areas.Identity.Data;
using BravoTo.WebHost.Logging;
using BravoTo.WebHost.Services;
using Microsoft.AspNetCore;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Serilog;
using Serilog.Exceptions;
using Serilog.Formatting.Compact;
using Serilog.Sinks.Elasticsearch;
using Serilog.Sinks.SystemConsole.Themes;
using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;

namespace BravoTo.WebHost
{
    public class Program
    {
        #region Startup

        public static async Task Main(string[] args)
        {
            // CreateWebHostBuilder already calls Build, so Log.Logger is assigned before any
            // database work below.
            IWebHost host = CreateWebHostBuilder(args);

            using (var scope = host.Services.CreateScope())
            {
                var dbInitialiser = scope.ServiceProvider.GetService<ApplicationDbContextInitialiser>();
                // Initialise is awaited before SeedAsync, so seeding starts only after
                // initialisation completes.
                await dbInitialiser.Initialise();
                await dbInitialiser.SeedAsync();

                FirstRunSetupService firstRunService = host.Services.GetRequiredService<FirstRunSetupService>();
                // The first-run check runs after seeding, so it sees whatever the seed step wrote.
                firstRunService.IsSetupRequired = await dbInitialiser.IsFirstRunRequiredAsync();
                if(firstRunService.IsSetupRequired)
                {
                    Console.WriteLine($"Need to set initial admin password");
                }
            }

            // Only exceptions from Run are logged as Fatal here. Failures in the database steps
            // above propagate out of Main without this log entry.
            try
            {
                host.Run();
            }
            catch (Exception exc)
            {
                Log.Logger.Fatal(exc, "Application Exception");
            }
        }

        public static IWebHost CreateWebHostBuilder(string[] args) =>
            Microsoft.AspNetCore.WebHost.CreateDefaultBuilder(args)
            .ConfigureLogging((hostingContext, logging) =>
            {
                // Removing the default providers leaves Serilog as the only logging provider.
                logging.ClearProviders();

                var level = Serilog.Events.LogEventLevel.Warning;
                // The logger built next is controlled by this static switch, so changing
                // MinimumLevel later adjusts filtering at runtime.
                LoggingLevelSwitches.LogLevelSwitch.MinimumLevel = level;

                Log.Logger = BuildSerilogLogger(level, hostingContext.Configuration).CreateLogger();
                logging.AddSerilog(Log.Logger);
            }).UseStartup<Startup>()
            .Build();
        #endregion

        static Serilog.LoggerConfiguration BuildSerilogLogger(Serilog.Events.LogEventLevel logLevel, IConfiguration configuration)
        {
            string template = GetLogTemplate(false);  
            // The namespace overrides hold Microsoft and Microsoft.AspNetCore at Warning and
            // localization at Error, whatever the switch says. The file sink accepts any level
            // that passes the logger. It starts a new file at 1 GiB (1024 × 1024 × 1024 bytes) as
            // well as on each rolling interval. With shared set, more than one process can write
            // to the same file.
            var loggerConfig = new LoggerConfiguration()
            .MinimumLevel.Is(logLevel)
                .MinimumLevel.ControlledBy(LoggingLevelSwitches.LogLevelSwitch)
                .MinimumLevel.Override("Microsoft", Serilog.Events.LogEventLevel.Warning)
                .MinimumLevel.Override("Microsoft.AspNetCore", Serilog.Events.LogEventLevel.Warning)
                .MinimumLevel.Override("Microsoft.AspNetCore.Localization", Serilog.Events.LogEventLevel.Error)
                .Filter.ByExcluding(IsSignalRClientCloseMessageNoise)
                .Enrich.FromLogContext()
                .Enrich.WithExceptionDetails()
                .Enrich.WithDemystifiedStackTraces()
                .Enrich.WithMachineName()
                .WriteTo.File(
                    new CompactJsonFormatter(),
                    path: $"{LoggingConstants.LOG_FILE_PATH}.clef",
                    restrictedToMinimumLevel: Serilog.Events.LogEventLevel.Verbose,
                    fileSizeLimitBytes: 1024 * 1024 * 1024,
                    shared: true,
                    rollingInterval: LoggingConstants.LOG_FILE_ROLLING_INTERVAL,
                    rollOnFileSizeLimit: true,
                    retainedFileCountLimit: LoggingConstants.LOG_FILE_RETAINED_FILE_COUNT_LIMIT)
                .WriteTo.Console(LoggingConstants.LOG_CONSOLE_MIN_LEVEL, template, theme: AnsiConsoleTheme.Code);

            // WriteTo changes loggerConfig itself, so the returned value can be ignored. The sink
            // is added only when the URI key is non-empty.
            if (!String.IsNullOrEmpty(configuration["ElasticConfiguration:Uri"]))
                loggerConfig.WriteTo.Elasticsearch(ConfigureElasticSink(configuration));

            return loggerConfig;
        }

        static bool IsSignalRClientCloseMessageNoise(Serilog.Events.LogEvent logEvent)
        {
            // Returning true drops the event. Only Error-level events can be dropped.
            if (logEvent.Level != Serilog.Events.LogEventLevel.Error) return false;

            // This matches on the rendered text of the MessageType property, not on a type check.
            if (logEvent.Properties.TryGetValue("MessageType", out var messageType) && messageType.ToString().Contains("Microsoft.AspNetCore.SignalR.Protocol.CloseMessage"))  return true;
            if (logEvent.Exception is System.NotSupportedException && logEvent.Exception.Message.Contains("Microsoft.AspNetCore.SignalR.Protocol.CloseMessage")) return true;
            return false;
        }

        /// <summary>
        /// With false, exceptions are left out of the console line. Output reads day.month.year,
        /// the time, a three-letter upper-case level such as WRN, a tab and the message.
        /// </summary>
        static string GetLogTemplate(bool includeExceptions) => $"{{Timestamp:dd.MM.yyyy}} {{Timestamp:HH:mm:ss}} [{{Level:u3}}]:\t{{Message:lj}}{(includeExceptions ? "{NewLine}{Exception}" : "{NewLine}")}";

        static ElasticsearchSinkOptions ConfigureElasticSink(IConfiguration configuration)
        {
            // The index name is the lower-cased assembly name with dots replaced by dashes, plus
            // the UTC year and month. For example, BravoTo.WebHost gives
            // "bravoto-webhost-yyyy-MM". The month is fixed when the logger is
            // built, so a long-running process keeps writing to its start-month index.
            return new ElasticsearchSinkOptions(new Uri(configuration["ElasticConfiguration:Uri"]))
            {
                AutoRegisterTemplate = true,
                IndexFormat = $"{Assembly.GetExecutingAssembly().GetName().Name.ToLower().Replace(".","-")}-{DateTime.UtcNow:yyyy-MM}",
                BufferFileCountLimit = LoggingConstants.LOG_FILE_RETAINED_FILE_COUNT_LIMIT
            };
        }

        static void GetDebugHostingProperties(out int httpPort, out int httpsPort, out string certFileName)
        {
            string env = Environment.GetEnvironmentVariable("ASPNETCORE_ENVIRONMENT");
            // Later sources override earlier ones, so user secrets win over both JSON files. Both
            // files are optional, so if the environment variable is unset, the missing
            // "appsettings..json" does no harm.
            var configBuilder = new ConfigurationBuilder()
                .SetBasePath(Directory.GetCurrentDirectory())
                .AddJsonFile("appsettings.json", true)
                .AddJsonFile($"appsettings.{env}.json", true)
                .AddUserSecrets<Program>();

            var config = configBuilder.Build();
            var appSettingsSection = config.GetSection("DebugHosting");

            string httpPortStr = appSettingsSection.GetSection("HttpPort").Value;
            string httpsPortStr = appSettingsSection.GetSection("HttpsPort").Value;
            certFileName = appSettingsSection.GetSection("CertName").Value;

            // A missing or non-numeric value leaves the port at 0.
            int.TryParse(httpPortStr, out httpPort);
            int.TryParse(httpsPortStr, out httpsPort);
        }

        static bool TryGetCertificate(string certName, out X509Certificate2 cert)
        {
            X509Store store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
            store.Open(OpenFlags.ReadOnly);
            // Passing true returns only certificates that pass validation. When several match, the
            // first one is used.
            var certs = store.Certificates.Find(X509FindType.FindBySubjectName, certName, true);

            if (certs.Count > 0) // choose one of the certificates
            {
                cert = certs[0];
                return true;
            }

            cert = null;
            return false;
        }

    }
}
