/*
 * Keeps the global Serilog minimum level in step with the top-level "LogLevel" value of the
 * environment's appsettings file. The constructor reads the file once, then re-reads it on each
 * change event raised by a file watcher on the current directory. Any read or parse failure falls
 * back to Information.
 */
using System;
using System.IO;
using static BravoTo.WebHost.Logging.LoggingLevelSwitches;
using Microsoft.AspNetCore.Hosting;
using Newtonsoft.Json;
using System.Linq;
using Serilog.Events;

namespace BravoTo.WebHost.Services
{
    public class DynamicLogLevelSwitcher : IDisposable
    {
        private readonly IHostingEnvironment _environment;
        private readonly FileSystemWatcher _fileWatcher;

        public DynamicLogLevelSwitcher(IHostingEnvironment environment)
        {
            this._environment = environment;

            // For environment "Production" this watches "appsettings.Production.json", resolved
            // from the current directory.
            string fileName = "appsettings." + _environment.EnvironmentName + ".json";
            this._fileWatcher = new FileSystemWatcher();
            this._fileWatcher.Path = Directory.GetCurrentDirectory();
            this._fileWatcher.Filter = fileName;
            this._fileWatcher.NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.Attributes | NotifyFilters.Size | NotifyFilters.LastWrite | NotifyFilters.LastAccess | NotifyFilters.CreationTime | NotifyFilters.Security;
            this._fileWatcher.EnableRaisingEvents = true;
            this._fileWatcher.Changed += OnFileChanged;

            this.UpdateLogLevel();
        }

        public void Dispose()
        {
            this._fileWatcher.Changed -= OnFileChanged;
        }

        private void UpdateLogLevel()
        {
            var logLevel = GetLogLevel();
            LogLevelSwitch.MinimumLevel = logLevel;
        }

        private LogEventLevel GetLogLevel()
        {
            var fullPath = Path.Combine(Directory.GetCurrentDirectory(), "appsettings." + this._environment.EnvironmentName + ".json");

            try
            {
                string settingsJson = File.ReadAllText(fullPath);
                var all = JsonConvert.DeserializeObject(settingsJson);
                // The property name is matched case-sensitively and only at the top level, so a
                // nested or differently cased key is not found.
                var logLevelRoot = ((Newtonsoft.Json.Linq.JObject)all).Properties().Where(p => p.Name.Equals("LogLevel")).FirstOrDefault();
                var logLevel = logLevelRoot.Value;

                // Enum.TryParse is case-sensitive here, so "Debug" works but "debug" does not.
                // Either case, or a missing property (whose Value access throws and is caught),
                // ends in Information.
                if (Enum.TryParse<LogEventLevel>(logLevel?.ToString(), out var eventLogLevel))
                {
                    return eventLogLevel;
                }
            }
            catch { }

            return LogEventLevel.Information;
        }

        private void OnFileChanged(object sender, FileSystemEventArgs e)
        {
            this.UpdateLogLevel();
        }
    }
}
