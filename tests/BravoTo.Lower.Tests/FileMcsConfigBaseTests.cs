/*
 * Tests FileMcsConfigBase against a real JSON file through a small IWritableOptions<Config>. Every
 * read parses the file again, and Update reads, changes and writes back the whole "Config" section
 * with AtomicFile. Each test starts from a temp file holding an empty Config. One test reads
 * through a second FileMcsConfigBase, to show that saved data lives in the file and not in the
 * instance.
 */
using System.IO;
using BravoTo.Module.Common.Helpers;
using BravoTo.Module.Configuration.Configuration.File;
using BravoTo.Module.Configuration.File;
using BravoTo.Module.Configuration.Models;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BravoTo.Lower.Tests
{
    /// <summary>
    /// Test-side writable options over the "Config" section of a JSON file (the program's own one lives in 013).
    /// </summary>
    internal sealed class JsonFileWritableOptions(string path) : IWritableOptions<Config>
    {
        public Config Value => Get();

        public Config Get(string name) => Get();

        /// <summary>
        /// A file without a "Config" key yields a new Config instead of null.
        /// </summary>
        public Config Get() => JObject.Parse(AtomicFile.ReadAllText(path))["Config"]?.ToObject<Config>() ?? new Config();

        public void Update(Action<Config> applyChanges)
        {
            var config = Get();
            applyChanges(config);
            // The file is rewritten with only the Config section, so any other top-level key in it
            // would be lost.
            AtomicFile.WriteAllText(path, new JObject { ["Config"] = JObject.FromObject(config) }.ToString());
        }
    }

    public class FileMcsConfigBaseTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own temp file, deleted
        /// again in Dispose.
        /// </summary>
        private readonly string _path = Path.GetTempFileName();
        private readonly FileMcsConfigBase _config;

        public FileMcsConfigBaseTests()
        {
            File.WriteAllText(_path, "{\"Config\":{}}");
            // Logger.None discards everything, so the tests need no log sink.
            _config = new FileMcsConfigBase(new JsonFileWritableOptions(_path), Serilog.Core.Logger.None);
        }

        public void Dispose() => File.Delete(_path);

        [Fact]
        public async Task HybridDatabaseConnection_IsSavedReadBackAndRemoved()
        {
            await _config.SaveHybridDatabaseConnection(new CS_HybridDatabaseConnection
                { HybridDeviceId = "dev-1", Studio = 1, SqlServer = "127.0.0.1", SqlDatabase = "Hybrid1" });
            await _config.SaveHybridDatabaseConnection(new CS_HybridDatabaseConnection
                { HybridDeviceId = "dev-1", Studio = 2, SqlServer = "127.0.0.1", SqlDatabase = "Hybrid2" });

            // The two saves for the same device with different studios are kept apart, and a
            // separate instance over the same file reads studio 2 back.
            var stored = await new FileMcsConfigBase(new JsonFileWritableOptions(_path), Serilog.Core.Logger.None)
                .GetHybridDatabaseConnection("dev-1", 2);
            Assert.Equal("Hybrid2", stored.SqlDatabase);

            await _config.RemoveHybridDatabaseConnection("dev-1", 2);

            // Removing studio 2 leaves studio 1 in place, and a missing entry reads as null.
            Assert.Null(await _config.GetHybridDatabaseConnection("dev-1", 2));
            Assert.Equal("Hybrid1", (await _config.GetHybridDatabaseConnection("dev-1", 1)).SqlDatabase);
        }

        [Fact]
        public async Task HybridZoneConfiguration_IsMerged_StudioMovesToNewZone_SameZoneReplaced()
        {
            // Trace: dev-1 zone 1 starts with studios 1 and 2. Saving zone 2 with studio 2 moves
            // that studio out of zone 1, and saving zone 2 again replaces its name and studios
            // with 2 and 3. dev-2 zone 1 keeps studio 2, so moves stay within one device.
            await _config.SaveHybridZoneConfiguration(Zone("dev-1", 1, "Morning", 1, 2));
            await _config.SaveHybridZoneConfiguration(Zone("dev-2", 1, "Other device", 2));
            await _config.SaveHybridZoneConfiguration(Zone("dev-1", 2, "Evening", 2));
            await _config.SaveHybridZoneConfiguration(Zone("dev-1", 2, "Evening 2", 2, 3));

            var zones = (await _config.GetHybridZoneConfigurations("dev-1")).ToArray();

            Assert.Equal(new[] { 1, 2 }, zones.Select(z => z.ZoneId));
            Assert.Equal(new[] { 1 }, zones[0].Studios.Select(s => s.Studio));
            Assert.Equal("Evening 2", zones[1].ZoneName);
            Assert.Equal(new[] { 2, 3 }, zones[1].Studios.Select(s => s.Studio));
            Assert.Equal(new[] { 2 }, (await _config.GetHybridZoneConfigurations("dev-2")).Single().Studios.Select(s => s.Studio));
        }

        /// <summary>
        /// Builds a zone whose studios are named "Studio n" after their numbers.
        /// </summary>
        private static CS_HybridZoneConfiguration Zone(string deviceId, int zoneId, string name, params int[] studios) =>
            new()
            {
                HybridDeviceId = deviceId,
                ZoneId = zoneId,
                ZoneName = name,
                Studios = studios.Select(s => new CS_HybridStudioConfiguration { Studio = s, Name = "Studio " + s }).ToArray()
            };
    }
}
