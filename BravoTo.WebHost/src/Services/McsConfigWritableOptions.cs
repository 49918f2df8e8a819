/*
 * Persists one settings section inside a shared JSON container file and serves reads through the
 * options monitor. Update takes the shared AtomicFile lock, makes at most one backup per day,
 * reloads the whole container from disk, deserializes the named section, lets the caller mutate
 * it, and writes the full container back. Get reads the section straight from disk, while Value
 * returns the monitor's cached copy.
 */
using System;
using System.IO;
using System.Linq;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Options;
using BravoTo.Module.Configuration.File;
using BravoTo.Module.Common.Helpers;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BravoTo.WebHost.Services
{
    /// <summary>
    /// Writable snapshot options that round-trip a container-shaped (GarvidexConfig-shaped) config file: this
    /// reads the configured section from the container, applies the change and writes the container back.
    /// </summary>
    public class McsConfigWritableOptions<T> : IWritableOptions<T> where T : class, new()
    {
        private const int MaxBackupFiles = 30;

        private readonly IHostingEnvironment _environment;
        private readonly IOptionsMonitor<T> _options;
        private readonly string _section;
        private readonly string _file;

        public McsConfigWritableOptions(IHostingEnvironment environment, IOptionsMonitor<T> options, string section, string file)
        {
            _environment = environment;
            _options = options;
            _section = section;
            _file = file;
        }

        public T Value => _options.CurrentValue;

        public T Get(string name) => _options.Get(name);

        public void Update(Action<T> applyChanges)
        {
            // The physical path is resolved against the content root on every call.
            string path = _environment.ContentRootFileProvider.GetFileInfo(_file).PhysicalPath;
            lock (AtomicFile.FileLock)
            {
                CreateDailyBackupIfNeeded(path);
                JObject container = JsonConvert.DeserializeObject<JObject>(AtomicFile.ReadAllText(path)) ?? new JObject();
                // A missing section starts from the monitor's current value rather than an empty
                // object, so the first write carries the live settings.
                T section = container.TryGetValue(_section, out JToken current) ? JsonConvert.DeserializeObject<T>(current.ToString()) : Value ?? new T();
                applyChanges(section);
                // Only this top-level key is replaced; the other keys of the container are written
                // back as they were read.
                container[_section] = JObject.Parse(JsonConvert.SerializeObject(section));
                AtomicFile.WriteAllText(path, JsonConvert.SerializeObject(container, Formatting.Indented));
            }
        }

        public T Get()
        {
            JObject container = JsonConvert.DeserializeObject<JObject>(AtomicFile.ReadAllText(_environment.ContentRootFileProvider.GetFileInfo(_file).PhysicalPath));
            if (container == null) { return null; }
            try
            {
                // Only section deserialization is guarded; errors from reading or parsing the
                // container above propagate to the caller.
                return container.TryGetValue(_section, out JToken current) ? JsonConvert.DeserializeObject<T>(current.ToString()) : Value ?? new T();
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Keeps one byte-identical "{name}.backup.{date}.json" per day in a "backup" subdirectory and
        /// keeps at most the newest thirty of them.
        /// </summary>
        private static void CreateDailyBackupIfNeeded(string physicalPath)
        {
            try
            {
                if (!File.Exists(physicalPath)) { return; }
                string backupDirectory = Path.Combine(Path.GetDirectoryName(physicalPath) ?? string.Empty, "backup");
                string baseName = Path.GetFileNameWithoutExtension(physicalPath);
                // The stamp uses the local date, so the daily boundary falls at local midnight.
                string dateStamp = DateTime.Today.ToString("yyyy-MM-dd");
                string backupPath = Path.Combine(backupDirectory, $"{baseName}.backup.{dateStamp}.json");
                if (File.Exists(backupPath)) { return; }
                Directory.CreateDirectory(backupDirectory);
                File.WriteAllBytes(backupPath, AtomicFile.ReadAllBytes(physicalPath));
                // yyyy-MM-dd stamps sort lexically in date order, so the oldest come first and are
                // deleted until thirty remain.
                var existing = Directory.GetFiles(backupDirectory, baseName + ".backup.*.json").OrderBy(file => file).ToList();
                foreach (var surplus in existing.Take(Math.Max(0, existing.Count - MaxBackupFiles)))
                {
                    File.Delete(surplus);
                }
            }
            catch
            {
                // Backups are best effort; a failed copy must not abort the settings change.
            }
        }
    }
}
