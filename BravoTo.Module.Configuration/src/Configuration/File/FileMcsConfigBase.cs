/*
 * Stores and retrieves the module's configuration sections in one Config object reached through an
 * IWritableOptions<Config> accessor. This covers the general, PBX, security, monitoring,
 * connection quality, Teams, WebRTC and WhatsApp sections, plus per-device lists for hybrid
 * devices, database connections, zones, NDI, email senders and WhatsApp. Reads go through the
 * private GetConfig, which calls Get under a static lock and turns any exception into a logged
 * warning and a null result, so getters return null or an empty sequence instead of failing.
 * Writes pass a lambda to Update under the same lock. Most list writers first copy the current
 * array, replace or drop entries keyed by device id and studio, and then assign the whole array
 * back. Exceptions from Get or Update are logged as Serilog warnings and not rethrown, and no
 * method awaits real I/O, so the returned tasks are already completed.
 */
namespace BravoTo.Module.Configuration.Configuration.File
{
    using BravoTo.Module.Configuration.File;
    using BravoTo.Module.Configuration.Models;

    using Microsoft.Extensions.Options;

    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;

    using Serilog;

    /// <summary>
    /// Primary-constructor class: the accessor and logger arrive through the constructor and are
    /// copied into the read-only fields below, so nothing here swaps them later.
    /// </summary>
    public class FileMcsConfigBase(
        IWritableOptions<Config> configFileAccess,
        ILogger logger)
        : IMcsConfigBase
    {
        private readonly IWritableOptions<Config> _configFileAccess = configFileAccess;
        private readonly ILogger _logger = logger;

        /// <summary>
        /// Static, so one lock serialises Get and Update across every instance in the process, not
        /// just within one object. Each read and each write takes it separately, so a method that
        /// reads, edits a copy and then writes holds it only around its final Update.
        /// </summary>
        private static readonly object _fileLock = new();

        /// <inheritdoc />
        public Task<CS_GeneralSettings> GetGeneralSettings()
        {
            // When GetConfig fails or the file has no config, the ?. chain yields a null section
            // rather than an exception.
            return Task.FromResult(GetConfig()?.General);
        }

        /// <inheritdoc />
        public Task SaveGeneralSettings(CS_GeneralSettings settings)
        {
            try
            {
                lock (_fileLock)
                {
                    // Replaces the whole General section with the given object; passing null
                    // stores null.
                    this._configFileAccess.Update(opt => opt.General = settings);
                }
            }
            catch (Exception ex)
            {
                // The exception is only logged, so the caller's task still completes successfully
                // and has no way to see that the save failed.
                this._logger.Warning(ex, "Failed to save general settings to config file.");
            }

            return Task.CompletedTask;
        }

        /// <inheritdoc />
        public Task<CS_Pbx> GetPbxSettings()
        {
            return Task.FromResult(GetConfig()?.Pbx);
        }

        /// <inheritdoc />
        public Task<IEnumerable<CS_HybridDeviceSettings>> GetHybridDeviceSettings()
        {
            var config = GetConfig();

            // Returns the stored array itself as an enumerable rather than a copy. When the config
            // or the section is missing, a new empty list comes back instead, so this getter never
            // returns null and callers can enumerate without checks.
            return config?.HybridDevices != null
                       ? Task.FromResult(config.HybridDevices.AsEnumerable())
                       : Task.FromResult((IEnumerable<CS_HybridDeviceSettings>)new List<CS_HybridDeviceSettings>());
        }

        /// <inheritdoc />
        public Task<CS_HybridDeviceSettings> GetHybridDeviceSettings(string id)
        {
            var config = GetConfig();

            // A null or empty id short-circuits to null before any search. Ids are compared with
            // string.Equals, which is ordinal and case-sensitive, and the first match wins if the
            // file holds several entries with one id.
            return config?.HybridDevices != null && !string.IsNullOrEmpty(id)
                       ? Task.FromResult(config.HybridDevices.FirstOrDefault(d => d.Id.Equals(id)))
                       : Task.FromResult((CS_HybridDeviceSettings)null);
        }

        /// <inheritdoc />
        public async Task SaveHybridDeviceSettings(CS_HybridDeviceSettings settings)
        {
            // Mutates the caller's object by giving it a new GUID string when it has no id. The
            // caller can read the id back afterwards, even when the save is later skipped for a
            // duplicate name.
            if (string.IsNullOrEmpty(settings.Id))
            {
                settings.Id = Guid.NewGuid().ToString();
            }

            // ToList makes a fresh list from the snapshot, so entries can be removed and added
            // without touching the array held by the accessor.
            var allHybridDeviceSettings = (await this.GetHybridDeviceSettings()).ToList();

            // Matching is by Id only, and the name check below runs only when no entry has this
            // Id. Example: stored [{a,X},{b,Y}] and incoming {a,Z}: entry a is found, removed and
            // re-added as the incoming object, giving [{b,Y},{a,Z}], so the updated device moves
            // to the end.
            var existingEntry = allHybridDeviceSettings.FirstOrDefault(s => s.Id.Equals(settings.Id));
            if (existingEntry != null)
            {
                // Preserve the Invitation Manager license state, which is stored separately from the device settings.
                if (settings.InvitationToolLicenseEnc == null)
                {
                    // Only a null license on the incoming object inherits the stored value; an
                    // empty string is kept as given and overwrites it.
                    settings.InvitationToolLicenseEnc = existingEntry.InvitationToolLicenseEnc;
                }

                // Removes the matched entry so the incoming object takes its place when it is
                // appended below.
                allHybridDeviceSettings.Remove(existingEntry);
            }
            else if (allHybridDeviceSettings.Any(d => d.DeviceName.Equals(settings.DeviceName)))
            {
                // Prevent duplicated device names.
                return;
            }

            // Reached for an update of a known Id or for a new device whose DeviceName is not yet
            // taken. A new device with a taken name returned earlier without saving and without
            // any log entry.
            allHybridDeviceSettings.Add(settings);

            try
            {
                lock (_fileLock)
                {
                    // The whole device array is replaced, so the order in the stored config
                    // follows the list built above.
                    this._configFileAccess.Update(opt => opt.HybridDevices = allHybridDeviceSettings.ToArray());
                }
            }
            catch (Exception ex)
            {
                // ForContext attaches the device id as a structured log property, while the
                // message template carries the device name.
                this._logger.ForContext("HybridDeviceId", settings.Id)
                    .Warning(
                        ex,
                        "Failed to save hybrid device settings of device {DeviceName} to config file.",
                        settings.DeviceName);
            }
        }

        /// <inheritdoc />
        public Task SaveHybridDeviceInvitationToolLicense(string deviceName, string invitationToolLicenseEnc)
        {
            // A null or empty name is ignored without a write or a log entry.
            if (string.IsNullOrEmpty(deviceName))
            {
                return Task.CompletedTask;
            }

            try
            {
                lock (_fileLock)
                {
                    // Here, unlike the other writers, the read happens inside the lock. GetConfig
                    // takes the same lock again, which does not block because C# monitor locks are
                    // re-entrant for the same thread, so lookup and write form one locked step.
                    var hybridDeviceSettings = this.GetConfig()?.HybridDevices;
                    // Looks the device up by DeviceName, not by Id. deviceName is the receiver of
                    // Equals, so a stored entry with a null name is simply not matched.
                    var existingEntry = hybridDeviceSettings?.FirstOrDefault(d => deviceName.Equals(d.DeviceName));

                    // No write happens when the device is unknown or the license is unchanged; ==
                    // on strings treats two nulls as equal. Returning from inside the lock block
                    // releases the lock normally.
                    if (existingEntry == null || existingEntry.InvitationToolLicenseEnc == invitationToolLicenseEnc)
                    {
                        return Task.CompletedTask;
                    }

                    // Builds a new array in which only the matched entry, found by reference, is
                    // swapped for a fresh object. Only Id, DeviceName, DeviceType and the new
                    // license are set on it, and every other entry is passed through as the same
                    // object. The null-forgiving operator holds because a found entry implies a
                    // non-null array.
                    var updatedHybridDeviceSettings = hybridDeviceSettings!.Select(
                            d => ReferenceEquals(d, existingEntry)
                                     ? new CS_HybridDeviceSettings
                                           {
                                               Id = d.Id,
                                               DeviceName = d.DeviceName,
                                               DeviceType = d.DeviceType,
                                               InvitationToolLicenseEnc = invitationToolLicenseEnc
                                           }
                                     : d)
                        .ToArray();

                    this._configFileAccess.Update(opt => opt.HybridDevices = updatedHybridDeviceSettings);
                }
            }
            catch (Exception ex)
            {
                this._logger.ForContext("DeviceName", deviceName)
                    .Warning(ex,
                        "Failed to save Invitation Manager license state of device {DeviceName} to config file.",
                        deviceName);
            }

            return Task.CompletedTask;
        }

        /// <inheritdoc />
        public async Task RemoveHybridDeviceSettings(string id)
        {
            // The list getter never returns null, so the Any check below covers both a missing
            // section and an empty one.
            var allHybridDeviceSettings = await this.GetHybridDeviceSettings();

            // Returns before any write when nothing is stored or when the id is null or empty.
            if (!allHybridDeviceSettings.Any() || string.IsNullOrEmpty(id))
            {
                return;
            }

            var allHybridDeviceSettingsList = allHybridDeviceSettings.ToList();
            // Keeps every entry whose Id differs, so all entries sharing the id are dropped.
            // Example: ids [a,b,a] with id a leave [b].
            var updatedHybridDeviceSettings = allHybridDeviceSettingsList.Where(d => !d.Id.Equals(id)).ToList();
            // Writes only when something was filtered out (3 > 1 in the example above), so an
            // unknown id leaves the stored config untouched.
            if (allHybridDeviceSettingsList.Count() > updatedHybridDeviceSettings.Count())
            {
                try
                {
                    lock (_fileLock)
                    {
                        this._configFileAccess.Update(opt => opt.HybridDevices = updatedHybridDeviceSettings.ToArray());
                    }
                }
                catch (Exception ex)
                {
                    this._logger.ForContext("HybridDeviceId", id)
                        .Warning(ex, "Failed to remove hybrid device settings from config file.");
                }
            }
        }

        /// <inheritdoc />
        public Task RemoveAllHybridDeviceSettings()
        {
            try
            {
                lock (_fileLock)
                {
                    // Stores an empty array rather than null; the list getter returns an empty
                    // sequence in both cases.
                    this._configFileAccess.Update(opt => opt.HybridDevices = new CS_HybridDeviceSettings[0]);
                }
            }
            catch (Exception ex)
            {
                this._logger.Warning(ex, "Failed to remove all hybrid device settings from config file.");
            }

            return Task.CompletedTask;
        }

        /// <inheritdoc />
        public Task<CS_TeamsConnection> GetTeamsConnectionSettings()
        {
            var config = GetConfig();
            // A missing Teams section or a missing connection gives null.
            return config?.Teams?.Connection != null
                       ? Task.FromResult(config.Teams.Connection)
                       : Task.FromResult((CS_TeamsConnection)null);
        }

        /// <inheritdoc />
        public Task<IEnumerable<CS_TeamsBot>> GetTeamsBotRegistrations()
        {
            var config = GetConfig();

            // Returns the stored Bots array, or a new empty list when the Teams section or its
            // Bots are missing.
            return config?.Teams?.Bots != null
                       ? Task.FromResult(config.Teams.Bots.AsEnumerable())
                       : Task.FromResult((IEnumerable<CS_TeamsBot>)new List<CS_TeamsBot>());
        }

        /// <inheritdoc />
        public Task<CS_WebRtcSettings> GetWebRtcSettings()
        {
            var config = GetConfig();
            // A missing WebRtc section or missing Settings gives null.
            return config?.WebRtc?.Settings != null
                       ? Task.FromResult(config.WebRtc.Settings)
                       : Task.FromResult((CS_WebRtcSettings)null);
        }

        /// <inheritdoc />
        public Task<IEnumerable<CS_WebRtcClientSettings>> GetWebRtcClientSettings()
        {
            var config = GetConfig();

            // Returns the stored client settings array, or a new empty list when the section is
            // missing.
            return config?.WebRtc?.ClientSettings != null
                       ? Task.FromResult(config.WebRtc.ClientSettings.AsEnumerable())
                       : Task.FromResult((IEnumerable<CS_WebRtcClientSettings>)new List<CS_WebRtcClientSettings>());
        }

        /// <inheritdoc />
        public Task<IEnumerable<CS_WebRtcClientSettings>> GetWebRtcClientSettings(string hybridDeviceId)
        {
            var config = GetConfig();

            // Filters to one device and copies the matches into a new list, so the caller gets a
            // snapshot. A null hybridDeviceId makes Equals false for every entry and yields an
            // empty list.
            return config?.WebRtc?.ClientSettings != null
                       ? Task.FromResult(
                           (IEnumerable<CS_WebRtcClientSettings>)config.WebRtc.ClientSettings
                               .Where(c => c.HybridDeviceId.Equals(hybridDeviceId)).ToList())
                       : Task.FromResult((IEnumerable<CS_WebRtcClientSettings>)new List<CS_WebRtcClientSettings>());
        }

        /// <inheritdoc />
        public Task<CS_WebRtcClientSettings> GetWebRtcClientSettings(string hybridDeviceId, int studio)
        {
            // Empty Hybrid Device Id is not allowed.
            if (string.IsNullOrEmpty(hybridDeviceId))
            {
                return Task.FromResult((CS_WebRtcClientSettings)null);
            }
            var config = GetConfig();

            // Client settings are keyed by the pair (HybridDeviceId, Studio); the first match is
            // returned, or null when there is none.
            return config?.WebRtc?.ClientSettings != null
                       ? Task.FromResult(
                           config.WebRtc.ClientSettings.FirstOrDefault(s => s.HybridDeviceId.Equals(hybridDeviceId) && s.Studio == studio))
                       : Task.FromResult((CS_WebRtcClientSettings)null);
        }

        /// <inheritdoc />
        public Task SavePbxSettings(CS_Pbx settings)
        {
            try
            {
                lock (_fileLock)
                {
                    // Replaces the whole PBX section; null is stored as given.
                    this._configFileAccess.Update(opt => opt.Pbx = settings);
                }
            }
            catch (Exception ex)
            {
                this._logger.Warning(ex, "Failed to save PBX settings to config file.");
            }

            return Task.CompletedTask;
        }

        /// <inheritdoc />
        public Task RemoveTeams()
        {
            try
            {
                lock (_fileLock)
                {
                    // Drops the whole Teams section, connection and bot registrations alike. The
                    // save methods below recreate it through ??= when needed.
                    this._configFileAccess.Update(opt => opt.Teams = null);
                }
            }
            catch (Exception ex)
            {
                this._logger.Warning(ex, "Failed to remove Teams config from config file.");
            }

            return Task.CompletedTask;
        }

        /// <inheritdoc />
        public Task SaveTeamsConnectionSettings(CS_TeamsConnection settings)
        {
            try
            {
                lock (_fileLock)
                {
                    this._configFileAccess.Update(opt =>
                    {
                        // Creates the Teams section on first save so the assignment has a target;
                        // an existing section keeps its Bots.
                        opt.Teams ??= new TeamsConfig();
                        opt.Teams.Connection = settings;
                    });
                }
            }
            catch (Exception ex)
            {
                this._logger.Warning(ex, "Failed to save Teams connection settings to config file.");
            }

            return Task.CompletedTask;
        }

        /// <inheritdoc />
        public Task SaveTeamsBotRegistrations(IEnumerable<CS_TeamsBot> settings)
        {
            // Materialised before the lock, so enumerating the caller's sequence happens outside
            // it and the stored array is independent of the caller's collection. A null sequence
            // makes ToArray throw here, before the try block, so that error reaches the caller.
            var settingsArr = settings.ToArray();

            try
            {
                lock (_fileLock)
                {
                    this._configFileAccess.Update(opt =>
                    {
                        // Creates the section if absent; an existing Connection is left as it is.
                        opt.Teams ??= new TeamsConfig();
                        opt.Teams.Bots = settingsArr;
                    });
                }
            }
            catch (Exception ex)
            {
                this._logger.Warning(ex, "Failed to save Teams bot registrations to config file.");
            }

            return Task.CompletedTask;
        }

        /// <inheritdoc />
        public Task RemoveWebRtc()
        {
            try
            {
                lock (_fileLock)
                {
                    // Drops settings, client settings and email templates together, since all
                    // three live in the WebRtc section.
                    this._configFileAccess.Update(opt => opt.WebRtc = null);
                }
            }
            catch (Exception ex)
            {
                this._logger.Warning(ex, "Failed to remove WebRTC config from config file.");
            }

            return Task.CompletedTask;
        }

        /// <inheritdoc />
        public Task SaveWebRtcSettings(CS_WebRtcSettings settings)
        {
            try
            {
                lock (_fileLock)
                {
                    this._configFileAccess.Update(
                        opt =>
                            {
                                // Only Settings is replaced; client settings and email templates
                                // in an existing section stay.
                                opt.WebRtc ??= new WebRtcConfig();
                                opt.WebRtc.Settings = settings;
                            });
                }
            }
            catch (Exception ex)
            {
                this._logger.Warning(ex, "Failed to save WebRTC settings to config file.");
            }

            return Task.CompletedTask;
        }

        /// <inheritdoc />
        public async Task<bool> SaveWebRtcClientSettings(CS_WebRtcClientSettings settings)
        {
            // Works on a fresh list copy of all client settings across every device.
            var allClientSettings = (await this.GetWebRtcClientSettings())?.ToList() ?? new List<CS_WebRtcClientSettings>();

            // Upsert keyed by (HybridDeviceId, Studio). Example: stored [A/1, A/2] and incoming
            // A/2 give [A/1, A/2'], with the new object last; incoming B/1 gives [A/1, A/2, B/1].
            var existingEntry = allClientSettings.FirstOrDefault(
                s => s.HybridDeviceId.Equals(settings.HybridDeviceId) && s.Studio == settings.Studio);
            if (existingEntry != null)
            {
                allClientSettings.Remove(existingEntry);
            }

            allClientSettings.Add(settings);

            // The array is built before the lock, so the Update lambda only assigns.
            var allClientSettingsArr = allClientSettings.ToArray();
            try
            {
                lock (_fileLock)
                {
                    this._configFileAccess.Update(
                        opt =>
                            {
                                // Creates the section if needed, leaving Settings and
                                // EmailTemplates of an existing one untouched.
                                opt.WebRtc ??= new WebRtcConfig();
                                opt.WebRtc.ClientSettings = allClientSettingsArr;
                            });
                }

                return true;
            }
            catch (Exception ex)
            {
                this._logger.ForContext("HybridDeviceId", settings.HybridDeviceId)
                    .Warning(
                        ex,
                        "Failed to save WebRTC client settings of studio {Studio} to config file.",
                        settings.Studio);
            }

            return true;
        }

        /// <summary>
        /// Removes the client setting of one device and studio. The filter keeps an entry unless
        /// both id and studio match, which is "not both" rewritten by De Morgan. Example: [A/1,
        /// A/2, B/2] with (A, 2) keeps [A/1, B/2], and 3 &gt; 2 makes the result true.
        /// </summary>
        public async Task<bool> RemoveWebRtcClientSettings(string hybridDeviceId, int studio)
        {
            var allClientSettings = await this.GetWebRtcClientSettings();

            if (allClientSettings == null)
            {
                return false;
            }

            var updatedClientSettings = allClientSettings.Where(
                    s => !s.HybridDeviceId.Equals(hybridDeviceId) || s.Studio != studio)
                .ToList();
            // Comparing the counts before and after filtering tells whether at least one entry
            // matched; that flag decides both the write and the return value.
            var removed = allClientSettings.Count() > updatedClientSettings.Count();
            if (removed)
            {
                try
                {
                    lock (_fileLock)
                    {
                        this._configFileAccess.Update(
                            opt =>
                                {
                                    // ??= guards against a WebRtc section that is missing at write
                                    // time, so the assignment never hits null.
                                    opt.WebRtc ??= new WebRtcConfig();
                                    opt.WebRtc.ClientSettings = updatedClientSettings.ToArray();
                                });
                    }
                }
                catch (Exception ex)
                {
                    this._logger.ForContext("HybridDeviceId", hybridDeviceId)
                        .Warning(
                            ex,
                            "Failed to remove WebRTC client settings of studio {Studio} from config file.",
                            studio);
                }
            }

            return removed;
        }

        /// <summary>
        /// Like the studio overload but drops every client setting of the device whatever its
        /// studio, returning true when at least one was removed. Example: [A/1, A/2, B/1] with A
        /// keeps [B/1].
        /// </summary>
        public async Task<bool> RemoveWebRtcClientSettings(string hybridDeviceId)
        {
            var allClientSettings = await this.GetWebRtcClientSettings();

            if (allClientSettings == null)
            {
                return false;
            }

            var updatedClientSettings = allClientSettings.Where(s => !s.HybridDeviceId.Equals(hybridDeviceId)).ToList();
            var removed = allClientSettings.Count() > updatedClientSettings.Count();
            if (removed)
            {
                try
                {
                    lock (_fileLock)
                    {
                        this._configFileAccess.Update(
                            opt =>
                                {
                                    opt.WebRtc ??= new WebRtcConfig();
                                    opt.WebRtc.ClientSettings = updatedClientSettings.ToArray();
                                });
                    }
                }
                catch (Exception ex)
                {
                    this._logger.ForContext("HybridDeviceId", hybridDeviceId)
                        .Warning(ex, "Failed to remove WebRTC client settings from config file.");
                }
            }

            return removed;
        }

        /// <inheritdoc />
        public Task SaveHybridDatabaseConnection(CS_HybridDatabaseConnection settings)
        {
            var config = GetConfig();
            // Upsert on a list copy of the stored connections, or on an empty list when the config
            // or section is missing.
            var existingEntries = config?.HybridDatabaseConnections?.ToList() ?? new List<CS_HybridDatabaseConnection>();

            // Keyed by (HybridDeviceId, Studio); the replaced entry is removed and the new one
            // appended at the end.
            var existingEntry = existingEntries.FirstOrDefault(
                e => e.HybridDeviceId.Equals(settings.HybridDeviceId) && e.Studio == settings.Studio);
            if (existingEntry != null)
            {
                existingEntries.Remove(existingEntry);
            }

            existingEntries.Add(settings);

            try
            {
                lock (_fileLock)
                {
                    this._configFileAccess.Update(opt => opt.HybridDatabaseConnections = existingEntries.ToArray());
                }
            }
            catch (Exception ex)
            {
                this._logger.ForContext("HybridDeviceId", settings.HybridDeviceId)
                    .Warning(
                        ex,
                        "Failed to save hybrid database connection settings of studio {Studio} to config file.",
                        settings.Studio);
            }

            return Task.CompletedTask;
        }

        /// <inheritdoc />
        public Task<CS_HybridDatabaseConnection> GetHybridDatabaseConnection(string hybridDeviceId, int studio)
        {
            var config = GetConfig();

            // Returns the first connection for the pair, or null when the section or a match is
            // missing.
            return config?.HybridDatabaseConnections != null
                       ? Task.FromResult(
                           config.HybridDatabaseConnections.FirstOrDefault(
                               e => e.HybridDeviceId.Equals(hybridDeviceId) && e.Studio == studio))
                       : Task.FromResult((CS_HybridDatabaseConnection)null);
        }


        /// <inheritdoc />
        public Task<IEnumerable<CS_HybridDatabaseConnection>> GetHybridDatabaseConnection()
        {
            var config = GetConfig();

            // A missing section gives Array.Empty; otherwise the stored array itself is returned.
            var connections = config?.HybridDatabaseConnections ?? Array.Empty<CS_HybridDatabaseConnection>();


            return Task.FromResult<IEnumerable<CS_HybridDatabaseConnection>>(connections.AsEnumerable());
        }

        /// <inheritdoc />
        public Task RemoveHybridDatabaseConnection(string hybridDeviceId)
        {
            var config = GetConfig();
            if (config?.HybridDatabaseConnections == null)
            {
                // With no stored connections there is nothing to remove. Task.FromResult gives an
                // already completed task, so the caller sees a finished no-op.
                return Task.FromResult((CS_HybridDatabaseConnection)null);
            }

            // Keeps entries of other devices, removing every studio of this one; the write happens
            // even when nothing matched.
            var updatedDbConnections = config.HybridDatabaseConnections
                .Where(d => !d.HybridDeviceId.Equals(hybridDeviceId)).ToArray();

            try
            {
                lock (_fileLock)
                {
                    this._configFileAccess.Update(opt => opt.HybridDatabaseConnections = updatedDbConnections);
                }
            }
            catch (Exception ex)
            {
                this._logger.ForContext("HybridDeviceId", hybridDeviceId)
                    .Warning(ex, "Failed to remove hybrid database connection settings of all studios from config file.");
            }

            return Task.CompletedTask;
        }

        /// <inheritdoc />
        public Task RemoveHybridDatabaseConnection(string hybridDeviceId, int studio)
        {
            var config = GetConfig();

            if (config?.HybridDatabaseConnections == null)
            {
                return Task.FromResult((CS_HybridDatabaseConnection)null);
            }

            var allConnections = config.HybridDatabaseConnections.ToList();

            // Only the first entry for the pair is removed, and the config is written only when
            // one was found.
            var dbConnection = allConnections.FirstOrDefault(c => c.HybridDeviceId.Equals(hybridDeviceId) && c.Studio == studio);

            if (dbConnection != null)
            {
                allConnections.Remove(dbConnection);

                try
                {
                    lock (_fileLock)
                    {
                        this._configFileAccess.Update(opt => opt.HybridDatabaseConnections = allConnections.ToArray());
                    }
                }
                catch (Exception ex)
                {
                    this._logger.ForContext("HybridDeviceId", hybridDeviceId)
                        .Warning(
                            ex,
                            "Failed to remove database connection settings of studio {Studio} from config file.",
                            studio);
                }
            }

            return Task.CompletedTask;
        }

        /// <inheritdoc />
        public Task RemoveAllHybridDatabaseConnections()
        {
            try
            {
                lock (_fileLock)
                {
                    // Clears the list to an empty array for all devices.
                    this._configFileAccess.Update(opt => opt.HybridDatabaseConnections = new CS_HybridDatabaseConnection[0]);
                }
            }
            catch (Exception ex)
            {
                this._logger.Warning(ex, "Failed to remove all hybrid database connection settings from config file.");
            }

            return Task.CompletedTask;
        }

        /// <inheritdoc />
        public Task SaveHybridZoneConfiguration(CS_HybridZoneConfiguration settings)
        {
            // A null argument is ignored without a write or a log entry.
            if (settings == null)
            {
                return Task.CompletedTask;
            }

            try
            {
                lock (_fileLock)
                {
                    this._configFileAccess.Update(
                        opt =>
                            {
                                // The merge runs inside the Update lambda on the value Update
                                // hands in, so it starts from the zones as stored at write time
                                // rather than from an earlier read. HybridZoneConfigurationMerge
                                // decides how the incoming entry combines with them.
                                opt.HybridZoneConfigurations = HybridZoneConfigurationMerge.Merge(
                                    opt.HybridZoneConfigurations,
                                    settings);
                            });
                }
            }
            catch (Exception ex)
            {
                // The zone id goes into the message template and the device id into the log
                // context.
                this._logger.ForContext("HybridDeviceId", settings.HybridDeviceId)
                    .Warning(ex, "Failed to save zone configuration of zone {ZoneId} to config file.", settings.ZoneId);
            }

            return Task.CompletedTask;
        }

        /// <inheritdoc />
        public Task<IEnumerable<CS_HybridZoneConfiguration>> GetHybridZoneConfigurations(string hybridDeviceId)
        {
            var config = GetConfig();
            if (config?.HybridZoneConfigurations == null)
            {
                return Task.FromResult<IEnumerable<CS_HybridZoneConfiguration>>(Enumerable.Empty<CS_HybridZoneConfiguration>());
            }

            // Filters with the static string.Equals, which treats two nulls as equal, then orders
            // by ZoneId and copies into an array. Example: zones of device A with ZoneIds 3 and 1
            // come back as 1, 3.
            return Task.FromResult<IEnumerable<CS_HybridZoneConfiguration>>(
                config.HybridZoneConfigurations
                    .Where(e => string.Equals(e.HybridDeviceId, hybridDeviceId)).OrderBy(e => e.ZoneId).ToArray());
        }

        /// <inheritdoc />
        public Task<IEnumerable<CS_HybridZoneConfiguration>> GetHybridZoneConfiguration()
        {
            var config = GetConfig();

            var zoneConfigurations = config?.HybridZoneConfigurations ?? Array.Empty<CS_HybridZoneConfiguration>();


            // Returns every stored zone across all devices, unordered, or an empty array when none
            // are stored.
            return Task.FromResult<IEnumerable<CS_HybridZoneConfiguration>>(zoneConfigurations.AsEnumerable());
        }

        /// <inheritdoc />
        public Task RemoveHybridZoneConfiguration(string hybridDeviceId)
        {
            try
            {
                lock (_fileLock)
                {
                    // Filters inside the lambda, so reading and writing happen in one Update call
                    // under the lock. A missing list is treated as empty and stored as an empty
                    // array; an unknown device leaves the entries as they were.
                    this._configFileAccess.Update(opt =>
                                                      opt.HybridZoneConfigurations = (opt.HybridZoneConfigurations ?? Array.Empty<CS_HybridZoneConfiguration>())
                                                      .Where(z => !string.Equals(z.HybridDeviceId, hybridDeviceId)).ToArray());
                }
            }
            catch (Exception ex)
            {
                this._logger.ForContext("HybridDeviceId", hybridDeviceId)
                    .Warning(ex, "Failed to remove zone configuration from config file.");
            }

            return Task.CompletedTask;
        }

        /// <inheritdoc />
        public Task RemoveAllHybridZoneConfigurations()
        {
            try
            {
                lock (_fileLock)
                {
                    // Clears zones of every device by storing an empty array.
                    this._configFileAccess.Update(opt => opt.HybridZoneConfigurations = new CS_HybridZoneConfiguration[0]);
                }
            }
            catch (Exception ex)
            {
                this._logger.Warning(ex, "Failed to remove all zone configurations from config file.");
            }

            return Task.CompletedTask;
        }

        /// <inheritdoc />
        public Task SaveNdiSettings(CS_NdiSettings ndiSettings)
        {
            var config = this.GetConfig();
            // Upsert on a list copy, or on an empty list when nothing is stored yet.
            var existingEntries = config?.NdiSettings?.ToList() ?? new List<CS_NdiSettings>();

            // Uses == instead of Equals, so a null HybridDeviceId on either side is compared
            // rather than throwing; two nulls count as the same device.
            var existingEntry = existingEntries.FirstOrDefault(
                e => e.HybridDeviceId == ndiSettings.HybridDeviceId && e.Studio == ndiSettings.Studio);
            if (existingEntry != null)
            {
                existingEntries.Remove(existingEntry);
            }

            existingEntries.Add(ndiSettings);

            try
            {
                lock (_fileLock)
                {
                    // The whole NDI array is replaced by the edited list.
                    this._configFileAccess.Update(opt => opt.NdiSettings = existingEntries.ToArray());
                }
            }
            catch (Exception ex)
            {
                this._logger.ForContext("HybridDeviceId", ndiSettings.HybridDeviceId)
                    .Warning(
                        ex,
                        "Failed to save NDI settings of studio {Studio} to config file.",
                        ndiSettings.Studio);
            }

            return Task.CompletedTask;
        }

        /// <inheritdoc />
        public Task<CS_NdiSettings> GetNdiSettings(string hybridDeviceId, int studio)
        {
            var config = GetConfig();

            return config?.NdiSettings != null
                       ? Task.FromResult(
                           config.NdiSettings.FirstOrDefault(s => s.HybridDeviceId == hybridDeviceId && s.Studio == studio))
                       : Task.FromResult((CS_NdiSettings)null);
        }

        /// <inheritdoc />
        public Task<IEnumerable<CS_NdiSettings>> GetNdiSettings()
        {
            var config = GetConfig();
            var ndiSettings = config?.NdiSettings ?? Array.Empty<CS_NdiSettings>();
            return Task.FromResult<IEnumerable<CS_NdiSettings>>(ndiSettings.AsEnumerable());
        }

        /// <inheritdoc />
        public Task RemoveNdiSettings(string hybridDeviceId)
        {
            var config = GetConfig();
            if (config?.NdiSettings == null)
            {
                // Nothing stored means nothing to remove; the completed task returns without a
                // write.
                return Task.FromResult((CS_NdiSettings)null);
            }

            // Drops every studio of the device and writes the result even when nothing matched.
            var ndiSettings = config.NdiSettings.Where(d => d.HybridDeviceId != hybridDeviceId).ToArray();
            try
            {
                lock (_fileLock)
                {
                    this._configFileAccess.Update(opt => opt.NdiSettings = ndiSettings);
                }
            }
            catch (Exception ex)
            {
                this._logger.ForContext("HybridDeviceId", hybridDeviceId)
                    .Warning(ex, "Failed to remove NDI settings from config file.");
            }

            return Task.CompletedTask;
        }

        /// <inheritdoc />
        public Task RemoveNdiSettings(string hybridDeviceId, int studio)
        {
            var config = GetConfig();

            if (config?.NdiSettings == null)
            {
                return Task.FromResult((CS_NdiSettings)null);
            }

            var configs = config.NdiSettings.ToList();

            // Only the first entry for the pair is removed, and the config is written only when
            // one was found.
            var ndiSettings = configs.FirstOrDefault(c => c.HybridDeviceId == hybridDeviceId && c.Studio == studio);

            if (ndiSettings != null)
            {
                configs.Remove(ndiSettings);

                try
                {
                    lock (_fileLock)
                    {
                        this._configFileAccess.Update(opt => opt.NdiSettings = configs.ToArray());
                    }
                }
                catch (Exception ex)
                {
                    this._logger.ForContext("HybridDeviceId", hybridDeviceId)
                        .Warning(
                            ex,
                            "Failed to remove NDI settings of studio {Studio} from config file.",
                            studio);
                }
            }

            return Task.CompletedTask;
        }

        /// <inheritdoc />
        public Task RemoveAllNdiSettings()
        {
            try
            {
                lock (_fileLock)
                {
                    // Clears NDI settings of every device.
                    this._configFileAccess.Update(opt => opt.NdiSettings = new CS_NdiSettings[0]);
                }
            }
            catch (Exception ex)
            {
                this._logger.Warning(ex, "Failed to remove all NDI settings from config file.");
            }

            return Task.CompletedTask;
        }

        /// <inheritdoc />
        public Task SaveEmailSenderConfig(CS_EmailSenderConfig senderConfig)
        {
            var config = this.GetConfig();


            // Upsert on a list copy, or on an empty list when nothing is stored yet.
            var existingEntries = config?.EmailSenderConfigs?.ToList() ?? new List<CS_EmailSenderConfig>();

            // Keyed by (HybridDeviceId, Studio) using Equals on the stored id; the replaced entry
            // is removed and the new one appended.
            var existingEntry = existingEntries.FirstOrDefault(
                e => e.HybridDeviceId.Equals(senderConfig.HybridDeviceId) && e.Studio == senderConfig.Studio);
            if (existingEntry != null)
            {
                existingEntries.Remove(existingEntry);
            }

            existingEntries.Add(senderConfig);

            try
            {
                lock (_fileLock)
                {
                    this._configFileAccess.Update(opt => opt.EmailSenderConfigs = existingEntries.ToArray());
                }
            }
            catch (Exception ex)
            {
                this._logger.ForContext("HybridDeviceId", senderConfig.HybridDeviceId)
                    .Warning(
                        ex,
                        "Failed to save email sender config of studio {Studio} to config file.",
                        senderConfig.Studio);
            }

            return Task.CompletedTask;
        }

        /// <inheritdoc />
        public Task<CS_EmailSenderConfig> GetEmailSenderConfig(string hybridDeviceId, int studio)
        {
            var config = GetConfig();

            return config?.EmailSenderConfigs != null
                       ? Task.FromResult(
                           config.EmailSenderConfigs.FirstOrDefault(s => s.HybridDeviceId.Equals(hybridDeviceId) && s.Studio == studio))
                       : Task.FromResult((CS_EmailSenderConfig)null);
        }

        /// <inheritdoc />
        public Task<IEnumerable<CS_EmailSenderConfig>> GetEmailSenderConfig()
        {
            var config = GetConfig();
            // A missing section gives Array.Empty; otherwise the stored array itself is returned.
            var emailSenderConfigs = config?.EmailSenderConfigs ?? Array.Empty<CS_EmailSenderConfig>();

            return Task.FromResult<IEnumerable<CS_EmailSenderConfig>>(emailSenderConfigs.AsEnumerable());
        }

        /// <inheritdoc />
        public Task RemoveEmailSenderConfig(string hybridDeviceId)
        {
            var config = GetConfig();
            if (config?.EmailSenderConfigs == null)
            {
                return Task.FromResult((CS_EmailSenderConfig)null);
            }

            // Keeps entries of other devices, removing every studio of this one, and writes even
            // when nothing matched.
            var emailSenderConfigs = config.EmailSenderConfigs.Where(
                s => !s.HybridDeviceId.Equals(hybridDeviceId)).ToArray();
            try
            {
                lock (_fileLock)
                {
                    this._configFileAccess.Update(opt => opt.EmailSenderConfigs = emailSenderConfigs);
                }
            }
            catch (Exception ex)
            {
                this._logger.ForContext("HybridDeviceId", hybridDeviceId)
                    .Warning(ex, "Failed to remove email sender config from config file.");
            }

            return Task.CompletedTask;
        }

        /// <inheritdoc />
        public Task RemoveEmailSenderConfig(string hybridDeviceId, int studio)
        {
            var config = GetConfig();

            if (config?.EmailSenderConfigs == null)
            {
                return Task.FromResult((CS_EmailSenderConfig)null);
            }

            var configs = config.EmailSenderConfigs.ToList();

            // Only the first entry for the pair is removed, and the config is written only when
            // one was found.
            var emailSenderConfig = configs.FirstOrDefault(c => c.HybridDeviceId.Equals(hybridDeviceId) && c.Studio == studio);

            if (emailSenderConfig != null)
            {
                configs.Remove(emailSenderConfig);

                try
                {
                    lock (_fileLock)
                    {
                        this._configFileAccess.Update(opt => opt.EmailSenderConfigs = configs.ToArray());
                    }
                }
                catch (Exception ex)
                {
                    this._logger.ForContext("HybridDeviceId", hybridDeviceId)
                        .Warning(
                            ex,
                            "Failed to remove email sender config of studio {Studio} from config file.",
                            studio);
                }
            }

            return Task.CompletedTask;
        }

        /// <inheritdoc />
        public Task RemoveAllEmailSenderConfig()
        {
            try
            {
                lock (_fileLock)
                {
                    this._configFileAccess.Update(opt => opt.EmailSenderConfigs = new CS_EmailSenderConfig[0]);
                }
            }
            catch (Exception ex)
            {
                this._logger.Warning(ex, "Failed to remove all email sender configs from config file.");
            }

            return Task.CompletedTask;
        }

        /// <summary>
        ///     Reads Current instance of <see cref="Config" /> through Access Class.
        /// </summary>
        /// <returns>
        ///     <see cref="Config" />
        /// </returns>
        private Config GetConfig()
        {
            // Starts as null, so a failing Get leaves the caller with null, which the public
            // getters absorb through their ?. chains.
            Config result = null;

            try
            {
                lock (_fileLock)
                {
                    // Get runs under the shared lock, so a read never overlaps an Update made
                    // through this class on another thread in this process.
                    result = this._configFileAccess.Get();
                }
            }
            catch (Exception ex)
            {
                // The exception is swallowed here; callers cannot tell a failed read from a config
                // that simply has no such section.
                this._logger.Warning(ex, "Failed to get config from config file.");
            }

            return result;
        }

        /// <inheritdoc />
        public Task<IEnumerable<CS_WebRtcEmailTemplate>> GetWebRtcEmailTemplate()
        {
            var config = GetConfig();

            // Returns the stored template array, or a new empty list when the WebRtc section or
            // its templates are missing.
            return config?.WebRtc?.EmailTemplates != null
                       ? Task.FromResult(config.WebRtc.EmailTemplates.AsEnumerable())
                       : Task.FromResult((IEnumerable<CS_WebRtcEmailTemplate>)new List<CS_WebRtcEmailTemplate>());
        }

        /// <inheritdoc />
        public Task<IEnumerable<CS_WebRtcEmailTemplate>> GetWebRtcEmailTemplate(string hybridDeviceId)
        {
            var config = GetConfig();

            // Filters to one device and copies the matches into a new list; a null id gives an
            // empty list.
            return config?.WebRtc?.EmailTemplates != null
                       ? Task.FromResult(
                           (IEnumerable<CS_WebRtcEmailTemplate>)config.WebRtc.EmailTemplates
                               .Where(c => c.HybridDeviceId.Equals(hybridDeviceId)).ToList())
                       : Task.FromResult((IEnumerable<CS_WebRtcEmailTemplate>)new List<CS_WebRtcEmailTemplate>());
        }

        /// <inheritdoc />
        public Task<CS_WebRtcEmailTemplate> GetWebRtcEmailTemplate(string hybridDeviceId, int studio)
        {
            // Empty Hybrid Device Id is not allowed.
            if (string.IsNullOrEmpty(hybridDeviceId))
            {
                return Task.FromResult((CS_WebRtcEmailTemplate)null);
            }
            var config = GetConfig();

            // Templates are keyed by (HybridDeviceId, Studio); the first match is returned, or
            // null.
            return config?.WebRtc?.EmailTemplates != null
                       ? Task.FromResult(
                           config.WebRtc.EmailTemplates.FirstOrDefault(s => s.HybridDeviceId.Equals(hybridDeviceId) && s.Studio == studio))
                       : Task.FromResult((CS_WebRtcEmailTemplate)null);
        }

        /// <inheritdoc />
        public async Task<bool> SaveWebRtcEmailTemplate(CS_WebRtcEmailTemplate emailTemplate)
        {
            // Works on a fresh list copy of all templates across every device.
            var emailTemplates = (await this.GetWebRtcEmailTemplate())?.ToList() ?? new List<CS_WebRtcEmailTemplate>();

            // Upsert keyed by (HybridDeviceId, Studio): a template for the same pair is removed,
            // and the new one is appended at the end.
            var existingEntry = emailTemplates.FirstOrDefault(
                s => s.HybridDeviceId.Equals(emailTemplate.HybridDeviceId) && s.Studio == emailTemplate.Studio);
            if (existingEntry != null)
            {
                emailTemplates.Remove(existingEntry);
            }

            emailTemplates.Add(emailTemplate);

            var allMailTemplateArr = emailTemplates.ToArray();
            try
            {
                lock (_fileLock)
                {
                    this._configFileAccess.Update(
                        opt =>
                            {
                                // Creates the section if needed, leaving Settings and
                                // ClientSettings of an existing one untouched.
                                opt.WebRtc ??= new WebRtcConfig();
                                opt.WebRtc.EmailTemplates = allMailTemplateArr;
                            });
                }

                return true;
            }
            catch (Exception ex)
            {
                this._logger.ForContext("HybridDeviceId", emailTemplate.HybridDeviceId)
                    .Warning(
                        ex,
                        "Failed to save WebRTC mail template of studio {Studio} to config file.",
                        emailTemplate.Studio);
            }

            return true;
        }

        /// <summary>
        /// Removes the template of one device and studio. Entries are kept unless both id and
        /// studio match, and the result is true when at least one was dropped. Example: [A/1, A/2]
        /// with (A, 1) keeps [A/2] and returns true.
        /// </summary>
        public async Task<bool> RemoveWebRtcEmailTemplate(string hybridDeviceId, int studio)
        {
            var allMailTemplates = await this.GetWebRtcEmailTemplate();

            if (allMailTemplates == null)
            {
                return false;
            }

            var updatedMailTemplates = allMailTemplates.Where(
                    s => !s.HybridDeviceId.Equals(hybridDeviceId) || s.Studio != studio)
                .ToList();
            var removed = allMailTemplates.Count() > updatedMailTemplates.Count();
            if (removed)
            {
                try
                {
                    lock (_fileLock)
                    {
                        this._configFileAccess.Update(
                            opt =>
                                {
                                    opt.WebRtc ??= new WebRtcConfig();
                                    opt.WebRtc.EmailTemplates = updatedMailTemplates.ToArray();
                                });
                    }
                }
                catch (Exception ex)
                {
                    this._logger.ForContext("HybridDeviceId", hybridDeviceId)
                        .Warning(
                            ex,
                            "Failed to remove WebRTC mail template from config file.");
                }
            }

            return removed;
        }

        /// <summary>
        /// Drops every template of the device whatever its studio and reports whether any was
        /// removed.
        /// </summary>
        public async Task<bool> RemoveWebRtcEmailTemplate(string hybridDeviceId)
        {
            var allMailTemplates = await this.GetWebRtcEmailTemplate();

            if (allMailTemplates == null)
            {
                return false;
            }

            var updatedMailTemplates = allMailTemplates.Where(s => !s.HybridDeviceId.Equals(hybridDeviceId)).ToList();
            // A count drop means a match; without one the config is left unwritten and false is
            // returned.
            var removed = allMailTemplates.Count() > updatedMailTemplates.Count();
            if (removed)
            {
                try
                {
                    lock (_fileLock)
                    {
                        this._configFileAccess.Update(
                            opt =>
                                {
                                    opt.WebRtc ??= new WebRtcConfig();
                                    opt.WebRtc.EmailTemplates = updatedMailTemplates.ToArray();
                                });
                    }
                }
                catch (Exception ex)
                {
                    this._logger.ForContext("HybridDeviceId", hybridDeviceId)
                        .Warning(ex, "Failed to remove WebRTC mail template from config file.");
                }
            }

            return removed;
        }

        /// <inheritdoc />
        public Task<CS_Security> GetSecuritySettings()
        {
            // A null config yields null security settings.
            return Task.FromResult(GetConfig()?.Security);
        }

        /// <inheritdoc />
        public Task SaveSecuritySettings(CS_Security settings)
        {
            try
            {
                lock (_fileLock)
                {
                    // Replaces the whole Security section; null is stored as given.
                    this._configFileAccess.Update(opt => opt.Security = settings);
                }
            }
            catch (Exception ex)
            {
                this._logger.Warning(ex, "Failed to save Security settings to config file.");
            }

            return Task.CompletedTask;
        }

        /// <inheritdoc />
        public Task<CS_MonitoringSettings> GetMonitoringSettings()
        {
            return Task.FromResult(GetConfig()?.Monitoring);
        }

        /// <inheritdoc />
        public Task SaveMonitoringSettings(CS_MonitoringSettings settings)
        {
            try
            {
                lock (_fileLock)
                {
                    // Replaces the whole Monitoring section.
                    this._configFileAccess.Update(opt => opt.Monitoring = settings);
                }
            }
            catch (Exception ex)
            {
                this._logger.Warning(ex, "Failed to save Monitoring settings to config file.");
            }

            return Task.CompletedTask;
        }

        /// <inheritdoc />
        public Task<CS_ConnectionQualitySettings> GetConnectionQualitySettings()
        {
            return Task.FromResult(GetConfig()?.ConnectionQuality);
        }

        /// <inheritdoc />
        public Task SaveConnectionQualitySettings(CS_ConnectionQualitySettings settings)
        {
            try
            {
                lock (_fileLock)
                {
                    // Replaces the whole ConnectionQuality section.
                    this._configFileAccess.Update(opt => opt.ConnectionQuality = settings);
                }
            }
            catch (Exception ex)
            {
                this._logger.Warning(ex, "Failed to save connection quality settings to config file.");
            }

            return Task.CompletedTask;
        }

        // --- WhatsApp ---

        /// <inheritdoc />
        public Task<CS_WhatsAppConnectionSettings> GetWhatsAppConnectionSettings()
        {
            // A null config yields null connection settings.
            return Task.FromResult(GetConfig()?.WhatsAppConnection);
        }

        /// <inheritdoc />
        public Task SaveWhatsAppConnectionSettings(CS_WhatsAppConnectionSettings settings)
        {
            try
            {
                lock (_fileLock)
                {
                    // Replaces the whole WhatsAppConnection section.
                    this._configFileAccess.Update(opt => opt.WhatsAppConnection = settings);
                }
            }
            catch (Exception ex)
            {
                this._logger.Warning(ex, "Failed to save WhatsApp connection settings to config file.");
            }

            return Task.CompletedTask;
        }

        /// <inheritdoc />
        public Task RemoveWhatsAppConnection()
        {
            try
            {
                lock (_fileLock)
                {
                    // Clears only the connection; the per-studio entries in WhatsAppSettings stay.
                    this._configFileAccess.Update(opt => opt.WhatsAppConnection = null);
                }
            }
            catch (Exception ex)
            {
                this._logger.Warning(ex, "Failed to remove WhatsApp connection settings from config file.");
            }

            return Task.CompletedTask;
        }

        /// <inheritdoc />
        public Task SaveWhatsAppSettings(CS_WhatsAppSettings settings)
        {
            var config = this.GetConfig();
            // Upsert on a list copy, or on an empty list when nothing is stored yet.
            var existingEntries = config?.WhatsAppSettings?.ToList() ?? new List<CS_WhatsAppSettings>();

            // Keyed by (HybridDeviceId, Studio) with ==, so null ids compare without throwing; the
            // replaced entry is removed and the new one appended.
            var existingEntry = existingEntries.FirstOrDefault(
                e => e.HybridDeviceId == settings.HybridDeviceId && e.Studio == settings.Studio);
            if (existingEntry != null)
            {
                existingEntries.Remove(existingEntry);
            }

            existingEntries.Add(settings);

            try
            {
                lock (_fileLock)
                {
                    this._configFileAccess.Update(opt => opt.WhatsAppSettings = existingEntries.ToArray());
                }
            }
            catch (Exception ex)
            {
                this._logger.ForContext("HybridDeviceId", settings.HybridDeviceId)
                    .Warning(
                        ex,
                        "Failed to save WhatsApp settings of studio {Studio} to config file.",
                        settings.Studio);
            }

            return Task.CompletedTask;
        }

        /// <inheritdoc />
        public Task<CS_WhatsAppSettings> GetWhatsAppSettings(string hybridDeviceId, int studio)
        {
            var config = GetConfig();

            return config?.WhatsAppSettings != null
                       ? Task.FromResult(
                           config.WhatsAppSettings.FirstOrDefault(s => s.HybridDeviceId == hybridDeviceId && s.Studio == studio))
                       : Task.FromResult((CS_WhatsAppSettings)null);
        }

        /// <inheritdoc />
        public Task RemoveWhatsAppSettings(string hybridDeviceId, int studio)
        {
            var config = GetConfig();
            if (config?.WhatsAppSettings == null)
            {
                return Task.FromResult((CS_WhatsAppSettings)null);
            }

            // The negated pair match drops every entry for this device and studio, not only the
            // first. The write happens even when nothing matched.
            var settings = config.WhatsAppSettings
                .Where(s => !(s.HybridDeviceId == hybridDeviceId && s.Studio == studio)).ToArray();

            try
            {
                lock (_fileLock)
                {
                    this._configFileAccess.Update(opt => opt.WhatsAppSettings = settings);
                }
            }
            catch (Exception ex)
            {
                this._logger.ForContext("HybridDeviceId", hybridDeviceId)
                    .Warning(
                        ex,
                        "Failed to remove WhatsApp settings of studio {Studio} from config file.",
                        studio);
            }

            return Task.CompletedTask;
        }

        public Task<IEnumerable<object>> GetAllDevices()
        {
            // Returns an empty sequence of objects; no device data is read from the config.
            return Task.FromResult(System.Array.Empty<object>().AsEnumerable());
        }

        public Task<IEnumerable<CS_WhatsAppSettings>> GetAllWhatsAppSettingsByPhoneAsync()
        {
            // Returns every stored WhatsApp settings entry unfiltered, or an empty array when the
            // config or section is missing.
            return Task.FromResult((this.GetConfig()?.WhatsAppSettings ?? new CS_WhatsAppSettings[0]).AsEnumerable());
        }
    }
}
