/*
 * Serves the WebRTC invitation screens. It lists the licensed hybrid devices, zones, studios and
 * call-in lines from the configuration, and reads, creates, updates and deletes invitation rows
 * kept in a separate SQL Server database for each device studio. Every database access goes
 * through TryOpenDeviceDbAsync, which checks the license and connection settings and returns
 * either a context the caller must dispose or null. Each write runs in a fixed order: save the
 * row, notify which device and studio changed, log, map the row back to a DTO, attach the link,
 * optionally send the email, then broadcast to all SignalR clients. Client-facing ids are composed
 * strings (deviceId plus "_st" plus a one-based studio number), while rows store a zero-based
 * StudioIndex. Email rendering uses a stored or fallback template with placeholders, signature, QR
 * code and calendar file, or else a configured subject and body template.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using MimeKit.Text;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using WebRtcInvitationModule.Data;
using WebRtcInvitationModule.Hubs;
using WebRtcInvitationModule.Models;
using WebRtcInvitationModule.Services.Email;

namespace WebRtcInvitationModule.Services;

public class InvitationsService
{
    private readonly McsConfigReader                                                                                                    _configReader;
    private readonly WebRtcInvitationSender                                                                                             _invitationSender;
    private readonly ILogger<InvitationsService>                                                                                        _logger;
    private readonly Microsoft.AspNetCore.Hosting.IWebHostEnvironment                                                                   _env;
    /// <summary>
    /// Typed SignalR hub context used only to push created, updated, deleted and reload events to
    /// every connected client.
    /// </summary>
    private readonly IHubContext<InvitationsHub, IInvitationsHubClient>                                                                 _hub;
    /// <summary>
    /// Receives the device name and one-based studio number after every successful database write,
    /// so the change is also reported outside the SignalR clients.
    /// </summary>
    private readonly McsNotifier                                                                                                        _mcsNotifier;

    public InvitationsService(
        McsConfigReader                                           configReader,
        WebRtcInvitationSender                                    invitationSender,
        ILogger<InvitationsService>                               logger,
        Microsoft.AspNetCore.Hosting.IWebHostEnvironment           env,
        IHubContext<InvitationsHub, IInvitationsHubClient>        hub,
        McsNotifier                                               mcsNotifier)
    {
        _configReader     = configReader;
        _invitationSender = invitationSender;
        _logger           = logger;
        _env              = env;
        _hub              = hub;
        _mcsNotifier      = mcsNotifier;
    }

    /// <summary>
    /// Builds the device tree for the picker purely from configuration, with no database access.
    /// For each licensed device it adds the device, then either its configured zones with their
    /// licensed studios and WebRTC call-in lines, or numbered studios when the device has no zones.
    /// </summary>
    public InvitationDevicesResponseDto GetDevices()
    {
        var config = _configReader.Read();

        var result = new InvitationDevicesResponseDto();

        foreach (var device in config.HybridDevices)
        {
            // Unlicensed devices are logged inside a scope that carries their id, and then skipped
            // completely, so none of their zones, studios or lines appear in the result.
            if (!InvitationToolLicense.IsDeviceLicensed(device))
                using (DeviceLogScope(device.Id))
                {
                    _logger.LogDebug("Hybrid device {DeviceName} skipped, no WebRTC Invitation Manager license.", device.DeviceName);
                    continue;
                }

            // The TryGetValue result is not checked. The tuple supplies the display type name, how
            // many studios to number when no zones exist, and the line count reported for the
            // device; a null type name becomes an empty string.
            HybridDeviceTypes.ByType.TryGetValue(device.DeviceType, out var record);
            var (typeName, studioCount, lineCount) = record;

            result.Devices.Add(new InvitationDeviceDto
            {
                Id        = device.Id,
                Name      = device.DeviceName,
                LineCount = lineCount,
                TypeName  = typeName ?? string.Empty
            });

            // Zones are sorted by ZoneId so that both the zone list and the studio list come out
            // in a stable order on every call.
            var zones = config.HybridZoneConfigurations
                .Where(z => z.HybridDeviceId == device.Id)
                .OrderBy(z => z.ZoneId)
                .ToArray();

            if (zones.Length > 0)
            {
                foreach (var zone in zones)
                {
                    var studios = zone.Studios
                        .Where(s => InvitationToolLicense.IsStudioLicensed(device, s.Studio))
                        .ToArray();

                    // A zone whose studios are all unlicensed is left out entirely, so clients
                    // never see an empty zone.
                    if (studios.Length == 0)
                        continue;

                    // Zone ids take the form deviceId + "_z" + ZoneId; device "hd1" with zone 2
                    // gives "hd1_z2". Studios refer to their zone through this id.
                    var zoneId = device.Id + "_z" + zone.ZoneId;

                    result.Zones.Add(new InvitationZoneDto
                    {
                        Id       = zoneId,
                        Name     = zone.ZoneName,
                        DeviceId = device.Id
                    });

                    foreach (var studio in studios)
                    {
                        // This studio id is the same composed form that TryParseStudioNumber later
                        // reads back; device "hd1" with studio 3 gives "hd1_st3".
                        var studioId = device.Id + "_st" + studio.Studio;

                        result.Studios.Add(new InvitationStudioDto
                        {
                            Id       = studioId,
                            Name     = studio.Name,
                            ZoneId   = zoneId,
                            DeviceId = device.Id
                        });

                        // Only lines flagged as WebRtc are offered. Their id is "L" plus the line
                        // number, for example "L12", which ParseLineNumber turns back into 12 when
                        // an invitation is saved.
                        foreach (var line in studio.CallerLines.Where(l => l.WebRtc))
                            result.CallInLines.Add(new InvitationCallInLineDto
                            {
                                Id       = "L" + line.Line,
                                Label    = line.Label,
                                DeviceId = device.Id,
                                StudioId = studioId
                            });
                    }
                }
            }
            else
            {
                // With no zones configured, the studios are numbered 1 to studioCount from the
                // device type, named "Studio n" and given no zone. For example, a type with 4
                // studios where only studio 2 is licensed yields just "hd1_st2".
                for (int i = 1; i <= studioCount; i++)
                {
                    if (!InvitationToolLicense.IsStudioLicensed(device, i))
                        continue;

                    result.Studios.Add(new InvitationStudioDto
                    {
                        Id       = device.Id + "_st" + i,
                        Name     = "Studio " + i,
                        ZoneId   = null,
                        DeviceId = device.Id
                    });
                }
            }
        }

        return result;
    }

    /// <summary>
    /// Collects every invitation across all licensed studios of all devices. It queries each studio
    /// database concurrently and flattens the per-studio lists into one list; studios whose
    /// database cannot be opened simply add nothing.
    /// </summary>
    public async Task<List<InvitationDto>> GetAllInvitationsAsync()
    {
        var config = _configReader.Read();

        var lookups = new List<(CS_HybridDeviceSettings Device, int Studio)>();

        foreach (var device in config.HybridDevices)
        {
            // An unknown device type counts as zero studios, so no lookups are made for that
            // device.
            var studioCount = HybridDeviceTypes.ByType.TryGetValue(device.DeviceType, out var record)
                ? record.StudioCount
                : 0;

            for (int studio = 1; studio <= studioCount; studio++)
            {
                if (InvitationToolLicense.IsStudioLicensed(device, studio))
                    lookups.Add((device, studio));
            }
        }

        // Each lookup opens and disposes its own context inside the lambda, so the concurrent
        // queries never share a DbContext.
        var perDevice = await Task.WhenAll(lookups.Select(async lookup =>
        {
            using var db = await TryOpenDeviceDbAsync(config, lookup.Device.Id, lookup.Studio);

            if (db == null)
                return new List<InvitationDto>();

            // Rows are filtered by device name and zero-based index, because a studio database may
            // hold rows for other devices or studios. Studio 1 matches StudioIndex 0.
            var rows = await db.ThWebRtc
                .Where(w => w.DeviceName == lookup.Device.DeviceName && w.StudioIndex == lookup.Studio - 1)
                .ToListAsync();

            return rows.Select(r => ToInvitationDto(r, lookup.Device.Id, lookup.Studio)).ToList();
        }));

        return perDevice.SelectMany(r => r).ToList();
    }

    /// <summary>
    /// Returns null when the device id is missing, the studio id has no parsable "_st" suffix, the
    /// device is unknown, or the studio database is unlicensed or unreachable. Otherwise the
    /// returned DTO carries the new row id, the link and, when requested, the email outcome.
    /// </summary>
    public async Task<InvitationDto?> CreateInvitationAsync(InvitationDto dto)
    {
        if (string.IsNullOrEmpty(dto.DeviceId) || !TryParseStudioNumber(dto.StudioId, out var studio))
            return null;

        var config = _configReader.Read();

        var device = config.HybridDevices.FirstOrDefault(d => d.Id == dto.DeviceId);

        // The context is opened before the device null check; `using var` disposes it on the early
        // return as well.
        using var db = await TryOpenDeviceDbAsync(config, dto.DeviceId, studio);

        if (device == null || db == null)
            return null;

        var entry = ToThWebRtc(dto, device.DeviceName, studio);

        db.ThWebRtc.Add(entry);
        // The row must be saved first so that its Id exists for the log message, the DTO, the link
        // and the email.
        await db.SaveChangesAsync();

        // StudioIndex is zero-based in the row, so 1 is added back to report the one-based studio
        // number.
        _mcsNotifier.NotifyInvitationsChanged(entry.DeviceName, entry.StudioIndex + 1);

        using (DeviceLogScope(dto.DeviceId))
            _logger.LogInformation("Created invitation {InvitationId} for {DeviceStudio}.",
                entry.Id, DeviceStudioLabel(config, dto.DeviceId, studio));

        var created = ToInvitationDto(entry, dto.DeviceId, studio);
        // ToInvitationDto has no EmailOverride to map from the row, so it is copied from the
        // request; AttachEmailResultAsync reads it as the highest-priority email content.
        created.EmailOverride = dto.EmailOverride;

        AttachInvitationLink(created, config, studio);

        // The email is sent before the broadcast so that EmailSent and EmailError are already set
        // in the DTO that clients receive.
        if (dto.SendEmail)
            await AttachEmailResultAsync(created, config);

        await BroadcastCreatedAsync(created);

        return created;
    }

    /// <summary>
    /// Returns null when the inputs do not parse, the device or database is unavailable, or no row
    /// with this Guid exists in the target studio database. The row is looked up in the database of
    /// the device and studio named in the DTO.
    /// </summary>
    public async Task<InvitationDto?> UpdateInvitationAsync(string id, InvitationDto dto)
    {
        if (string.IsNullOrEmpty(dto.DeviceId) || !TryParseStudioNumber(dto.StudioId, out var studio) || !Guid.TryParse(id, out var guid))
            return null;

        var config = _configReader.Read();

        var device = config.HybridDevices.FirstOrDefault(d => d.Id == dto.DeviceId);

        using var db = await TryOpenDeviceDbAsync(config, dto.DeviceId, studio);

        if (device == null || db == null)
            return null;

        var entry = await db.ThWebRtc.FirstOrDefaultAsync(w => w.Id == guid);

        if (entry == null)
            return null;

        // The old device and studio are captured before the entry is overwritten. If the update
        // moves the invitation, both the old and the new studio are notified; for example, moving
        // from studio 1 to 2 triggers notifications for 2 and then 1.
        var previousDeviceName = entry.DeviceName;
        var previousStudio     = entry.StudioIndex + 1;

        ApplyToThWebRtc(entry, dto, device.DeviceName, studio);
        await db.SaveChangesAsync();

        _mcsNotifier.NotifyInvitationsChanged(entry.DeviceName, entry.StudioIndex + 1);

        if (previousDeviceName != entry.DeviceName || previousStudio != entry.StudioIndex + 1)
            _mcsNotifier.NotifyInvitationsChanged(previousDeviceName, previousStudio);

        using (DeviceLogScope(dto.DeviceId))
            _logger.LogInformation("Updated invitation {InvitationId} for {DeviceStudio}.",
                entry.Id, DeviceStudioLabel(config, dto.DeviceId, studio));

        var updated = ToInvitationDto(entry, dto.DeviceId, studio);
        updated.EmailOverride = dto.EmailOverride;

        AttachInvitationLink(updated, config, studio);

        if (dto.SendEmail)
            await AttachEmailResultAsync(updated, config);

        await BroadcastUpdatedAsync(updated);

        return updated;
    }

    /// <summary>
    /// Removes one row by Guid from the named studio database and returns false when any input
    /// fails to parse or the row or database is missing. Clients receive only the raw id string in
    /// the broadcast.
    /// </summary>
    public async Task<bool> DeleteInvitationAsync(string id, string deviceId, string studioId)
    {
        if (string.IsNullOrEmpty(deviceId) || !TryParseStudioNumber(studioId, out var studio) || !Guid.TryParse(id, out var guid))
            return false;

        var config = _configReader.Read();

        using var db = await TryOpenDeviceDbAsync(config, deviceId, studio);

        if (db == null)
            return false;

        var entry = await db.ThWebRtc.FirstOrDefaultAsync(w => w.Id == guid);

        if (entry == null)
            return false;

        db.ThWebRtc.Remove(entry);
        await db.SaveChangesAsync();

        // The entity object still holds its DeviceName and StudioIndex after removal, so they can
        // be reported once the delete has been saved.
        _mcsNotifier.NotifyInvitationsChanged(entry.DeviceName, entry.StudioIndex + 1);

        using (DeviceLogScope(deviceId))
            _logger.LogInformation("Deleted invitation {InvitationId} for {DeviceStudio}.",
                guid, DeviceStudioLabel(config, deviceId, studio));

        await BroadcastDeletedAsync(id);

        return true;
    }

    /// <summary>
    /// Tells every connected client to reload its invitation list for the
    /// given studio.
    /// </summary>
    public async Task BroadcastReloadAsync(string deviceName, int studio)
    {
        var config = _configReader.Read();

        var device = config.HybridDevices.FirstOrDefault(d => d.DeviceName == deviceName);
        var deviceId = device?.Id;
        var studioId = deviceId != null ? deviceId + "_st" + studio : null;

        if (device == null)
            _logger.LogDebug(
                "THipPro change for unknown device {DeviceName} studio {Studio}, all pages reload.",
                deviceName, studio);

        try
        {
            // Hub failures are logged and not rethrown. This holds for all broadcast helpers, so a
            // SignalR problem never turns an already saved change into a failed request.
            await _hub.Clients.All.InvitationsReload(deviceId, studioId);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to broadcast invitations-reload event for {DeviceName} studio {Studio}.",
                deviceName, studio);
        }
    }

    private async Task BroadcastCreatedAsync(InvitationDto invitation)
    {
        try
        {
            await _hub.Clients.All.InvitationCreated(invitation);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to broadcast invitation-created event for {InvitationId}.", invitation.Id);
        }
    }

    private async Task BroadcastUpdatedAsync(InvitationDto invitation)
    {
        try
        {
            await _hub.Clients.All.InvitationUpdated(invitation);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to broadcast invitation-updated event for {InvitationId}.", invitation.Id);
        }
    }

    private async Task BroadcastDeletedAsync(string id)
    {
        try
        {
            await _hub.Clients.All.InvitationDeleted(id);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to broadcast invitation-deleted event for {InvitationId}.", id);
        }
    }

    /// <summary>
    /// Whether the given device/studio id pair has a valid WebRTC Invitation
    /// Manager license.
    /// </summary>
    public bool IsStudioLicensed(string deviceId, string studioId)
    {
        if (string.IsNullOrEmpty(deviceId) || !TryParseStudioNumber(studioId, out var studio))
            return false;

        return InvitationToolLicense.IsStudioLicensed(_configReader.Read(), deviceId, studio);
    }

    /// <summary>
    /// Returns an open-ready context that the caller owns and must dispose, or null. Null is
    /// returned when the studio is unlicensed, has no connection entry, has a blank SqlServer,
    /// cannot be reached, or throws while the connection is tested.
    /// </summary>
    private async Task<HybridDbContext?> TryOpenDeviceDbAsync(McsConfig config, string deviceId, int studio)
    {
        if (!InvitationToolLicense.IsStudioLicensed(config, deviceId, studio))
        {
            using (DeviceLogScope(deviceId))
                _logger.LogWarning("Access to {DeviceStudio} refused, no WebRTC Invitation Manager license.",
                    DeviceStudioLabel(config, deviceId, studio));
            return null;
        }

        var conn = config.HybridDatabaseConnections
            .FirstOrDefault(c => c.HybridDeviceId == deviceId && c.Studio == studio);

        if (conn == null)
        {
            using (DeviceLogScope(deviceId))
                _logger.LogTrace("No hybrid database connection configured for {DeviceStudio}.",
                    DeviceStudioLabel(config, deviceId, studio));
            return null;
        }

        if (string.IsNullOrWhiteSpace(conn.SqlServer))
        {
            using (DeviceLogScope(deviceId))
                _logger.LogTrace("Hybrid database connection for {DeviceStudio} has no SqlServer configured.",
                    DeviceStudioLabel(config, deviceId, studio));
            return null;
        }

        // A new options object and context are built on every call, from the per-studio connection
        // entry, instead of using a shared registered context.
        var connectionString = McsConfigReader.BuildSqlConnectionString(conn);

        var options = new DbContextOptionsBuilder<HybridDbContext>()
            .UseSqlServer(connectionString)
            .Options;

        var db = new HybridDbContext(options);

        try
        {
            // The connection is tested up front so that callers can treat null as "database
            // unavailable" rather than fail later inside a query.
            var canConnect = await db.Database.CanConnectAsync();

            if (!canConnect)
            {
                using (DeviceLogScope(deviceId))
                    _logger.LogWarning("Unable to reach the hybrid database for {DeviceStudio} ({SqlServer}/{SqlDatabase}).",
                        DeviceStudioLabel(config, deviceId, studio), conn.SqlServer, conn.SqlDatabase);
                // The context is disposed here because the caller never receives it on this path;
                // the catch below does the same.
                await db.DisposeAsync();
                return null;
            }
        }
        catch (Exception ex)
        {
            using (DeviceLogScope(deviceId))
                _logger.LogWarning(ex, "Error connecting to the hybrid database for {DeviceStudio} ({SqlServer}/{SqlDatabase}).",
                    DeviceStudioLabel(config, deviceId, studio), conn.SqlServer, conn.SqlDatabase);
            await db.DisposeAsync();
            return null;
        }

        return db;
    }

    /// <summary>
    /// Takes the digits after the last "_st". "hd1_st3" yields 3, and "a_st1_st4" yields 4, so
    /// device ids that contain "_st" still work. Null, empty, a missing marker or non-numeric text
    /// return false with studio 0.
    /// </summary>
    private static bool TryParseStudioNumber(string? studioId, out int studio)
    {
        studio = 0;

        if (string.IsNullOrEmpty(studioId))
            return false;

        var suffix = studioId.LastIndexOf("_st", StringComparison.Ordinal);

        if (suffix < 0)
            return false;

        return int.TryParse(studioId[(suffix + 3)..], out studio);
    }

    /// <summary>
    /// Matches the "L" prefix case-insensitively: "L12" and "l12" give 12, while "X5", "L" and "Lx"
    /// give null.
    /// </summary>
    private static int? ParseLineNumber(string lineId)
    {
        if (string.IsNullOrEmpty(lineId) || !lineId.StartsWith("L", StringComparison.OrdinalIgnoreCase))
            return null;

        return int.TryParse(lineId[1..], out var line) ? line : null;
    }

    /// <summary>
    /// Reads the trailing number of a talkback interface name: "Talk 2" gives 2, and trailing
    /// spaces are allowed by the pattern and by int.TryParse. Text without trailing digits gives
    /// null.
    /// </summary>
    private static int? ParseTalkInterfaceNumber(string? talkInterface)
    {
        if (string.IsNullOrEmpty(talkInterface))
            return null;

        var match = Regex.Match(talkInterface, @"(\d+)\s*$");

        return match.Success && int.TryParse(match.Value, out var number) ? number : null;
    }

    /// <summary>
    /// Treats <paramref name="localDateTimeString"/> as a wall-clock time in
    /// the given IANA timezone and converts it to UTC for storage.
    /// </summary>
    private static DateTime? ParseToUtc(string? localDateTimeString, string? timezone)
    {
        // Empty or unparsable input gives null, so the stored start or expiry stays unset.
        if (string.IsNullOrEmpty(localDateTimeString))
            return null;

        if (!DateTime.TryParse(localDateTimeString, CultureInfo.InvariantCulture, DateTimeStyles.None, out var local))
            return null;

        try
        {
            // An empty timezone means the server's local zone is used.
            var sourceZone = !string.IsNullOrEmpty(timezone)
                ? TimeZoneInfo.FindSystemTimeZoneById(timezone)
                : TimeZoneInfo.Local;

            return TimeZoneInfo.ConvertTimeToUtc(DateTime.SpecifyKind(local, DateTimeKind.Unspecified), sourceZone);
        }
        catch (TimeZoneNotFoundException)
        {
            // When the zone id is unknown, the wall-clock value is stored as UTC unchanged, so it
            // displays unshifted when formatted with the same id.
            return DateTime.SpecifyKind(local, DateTimeKind.Utc);
        }
    }

    /// <summary>
    /// Inverse of <see cref="ParseToUtc"/>: converts a UTC instant back into
    /// wall-clock time in the given IANA timezone for display.
    /// </summary>
    private static string? FormatUtcAsLocal(DateTime? utc, string? timezone)
    {
        if (utc == null)
            return null;

        // Stored values may come back with an Unspecified kind, so the value is marked as UTC
        // before conversion.
        var utcKind = DateTime.SpecifyKind(utc.Value, DateTimeKind.Utc);

        try
        {
            var targetZone = !string.IsNullOrEmpty(timezone)
                ? TimeZoneInfo.FindSystemTimeZoneById(timezone)
                : TimeZoneInfo.Local;

            var local = TimeZoneInfo.ConvertTimeFromUtc(utcKind, targetZone);

            // The result has minute precision and no offset, the same shape ParseToUtc reads back.
            // For a zone at UTC+2, a stored instant displays two hours later than its UTC clock
            // time.
            return local.ToString("yyyy-MM-ddTHH:mm");
        }
        catch (TimeZoneNotFoundException)
        {
            return utcKind.ToString("yyyy-MM-ddTHH:mm");
        }
    }

    private static ThWebRtc ToThWebRtc(InvitationDto dto, string deviceName, int studio)
    {
        var entry = new ThWebRtc();
        ApplyToThWebRtc(entry, dto, deviceName, studio);
        return entry;
    }

    /// <summary>
    /// Used for both inserts and updates, so every mapped column is overwritten from the DTO each
    /// time, except CreatedLtc.
    /// </summary>
    private static void ApplyToThWebRtc(ThWebRtc entry, InvitationDto dto, string deviceName, int studio)
    {
        entry.Label           = dto.Label ?? string.Empty;
        entry.Description     = dto.Description;
        entry.DeviceName      = deviceName;
        // Converts the one-based studio number to a zero-based index; studio 1 becomes 0, and 0 or
        // less is clamped to 0.
        entry.StudioIndex     = (byte)Math.Max(0, studio - 1);
        entry.FullName        = dto.Name;
        entry.Email           = dto.Email;
        entry.VideoSupport    = dto.VideoSupport;
        entry.DualChannelAudioSupport = dto.DualAudio;
        // Channel labels are stored only while dual audio is on; switching it off clears them.
        entry.DualChannelAudioChannel1Label = dto.DualAudio ? dto.DualAudioLabel1 : null;
        entry.DualChannelAudioChannel2Label = dto.DualAudio ? dto.DualAudioLabel2 : null;
        // With talkback on, the interface number is stored, or 1 when the name has no trailing
        // digits; with talkback off, the column is null. ToInvitationDto reverses this as "Talk
        // n".
        entry.TalkbackSupport = dto.Talkback ? (ParseTalkInterfaceNumber(dto.TalkbackInterface) ?? 1) : (int?)null;
        entry.TalkbackLabel   = dto.Talkback ? dto.TalkbackLabel : null;
        entry.StartUtc        = ParseToUtc(dto.ValidStart, dto.Timezone);
        entry.ExpirationUtc   = ParseToUtc(dto.ValidEnd, dto.Timezone);
        entry.Timezone              = dto.Timezone;
        entry.InvitationTemplateId  = dto.InvitationTemplateId;
        entry.EmailTemplateId       = dto.EmailTemplateId;

        // Fields without their own columns are stored as JSON: call-in line ids reduced to
        // numbers, with unparsable ids dropped, the inverse of ExclusiveLink, and the language.
        var additional = new WebRtcAdditionalParameters
        {
            Accounts           = dto.CallInLines.Select(ParseLineNumber).Where(n => n.HasValue).Select(n => n!.Value).ToArray(),
            MultipleConnections = !dto.ExclusiveLink,
            Lang               = dto.Lang
        };

        entry.AdditionalParameters = JsonSerializer.Serialize(additional);

        // The creation time is set only when it is missing, so updates keep the original value. It
        // uses server local time, not UTC.
        entry.CreatedLtc ??= DateTime.Now;
    }

    /// <summary>
    /// Maps a row back to the client shape, rebuilding the composed studio id and the "L" line ids.
    /// Malformed AdditionalParameters JSON is logged and treated as absent, which gives no call-in
    /// lines, an exclusive link and no language.
    /// </summary>
    private InvitationDto ToInvitationDto(ThWebRtc s, string deviceId, int studio)
    {
        WebRtcAdditionalParameters? additional = null;

        if (!string.IsNullOrEmpty(s.AdditionalParameters))
        {
            try
            {
                additional = JsonSerializer.Deserialize<WebRtcAdditionalParameters>(s.AdditionalParameters!);
            }
            catch (JsonException ex)
            {
                _logger.LogWarning(ex, "Malformed AdditionalParameters JSON on TH_WebRTC row {RowId} for device {DeviceId} studio {Studio}.", s.Id, deviceId, studio);
            }
        }

        return new InvitationDto
        {
            Id               = s.Id.ToString(),
            Name             = s.FullName,
            Email            = s.Email,
            Label            = s.Label,
            Description      = s.Description,
            DeviceId         = deviceId,
            StudioId         = deviceId + "_st" + studio,
            InvitationTemplateId = s.InvitationTemplateId,
            EmailTemplateId  = s.EmailTemplateId,
            CallInLines      = (additional?.Accounts ?? []).Select(n => "L" + n).ToList(),
            VideoSupport     = s.VideoSupport ?? false,
            DualAudio        = s.DualChannelAudioSupport ?? false,
            DualAudioLabel1  = s.DualChannelAudioChannel1Label,
            DualAudioLabel2  = s.DualChannelAudioChannel2Label,
            Talkback         = (s.TalkbackSupport ?? 0) > 0,
            TalkbackLabel    = s.TalkbackLabel,
            TalkbackInterface = s.TalkbackSupport != null ? "Talk " + s.TalkbackSupport.Value : null,
            ExclusiveLink    = !(additional?.MultipleConnections ?? false),
            ValidStart       = FormatUtcAsLocal(s.StartUtc, s.Timezone),
            ValidEnd         = FormatUtcAsLocal(s.ExpirationUtc, s.Timezone),
            Timezone         = s.Timezone,
            Lang             = additional?.Lang
        };
    }

    /// <summary>
    /// Leaves Link untouched when there is no base URL, device id or row id, so callers can always
    /// call it.
    /// </summary>
    private static void AttachInvitationLink(InvitationDto dto, McsConfig config, int studio)
    {
        var baseUrl = config.WebRtc?.Settings?.BaseUrl;

        if (string.IsNullOrEmpty(baseUrl) || string.IsNullOrEmpty(dto.DeviceId) || string.IsNullOrEmpty(dto.Id))
            return;

        dto.Link = BuildInvitationLink(baseUrl, dto.Id, dto.DeviceId, studio);
    }

    /// <summary>
    /// Picks stored email content when an invitation names no template. The first pass looks for a
    /// visible, default, non-fallback template whose signature belongs to this exact device and
    /// studio id.
    /// </summary>
    private JsonObject? ResolveFallbackEmailTemplateRecord(string deviceId, string studioId)
    {
        var templates  = _configReader.GetTemplateArray("SavedEmailTemplates");
        var signatures = _configReader.GetTemplateArray("Signatures");

        foreach (var node in templates)
        {
            if (node is not JsonObject t || GetJsonBool(t, "isFallback") || !GetJsonBool(t, "isDefault") || GetJsonBool(t, "hidden"))
                continue;

            var sigId = GetJsonString(t, "signatureId");

            if (sigId == null)
                continue;

            var sig = signatures.OfType<JsonObject>().FirstOrDefault(s => GetJsonString(s, "id") == sigId);

            if (sig != null && GetJsonString(sig, "deviceId") == deviceId && GetJsonString(sig, "studioId") == studioId)
                return t;
        }

        // The second pass ranks fallback templates: first the first visible one with fallbackLang
        // "en", then the first visible one of any language, then the first fallback even if
        // hidden. It returns null when no fallback exists.
        JsonObject? fallbackEn = null, fallback = null, anyFallback = null;

        foreach (var node in templates)
        {
            if (node is not JsonObject t || !GetJsonBool(t, "isFallback"))
                continue;

            anyFallback ??= t;

            if (GetJsonBool(t, "hidden"))
                continue;

            fallback    ??= t;
            fallbackEn  ??= GetJsonString(t, "fallbackLang") == "en" ? t : null;
        }

        return fallbackEn ?? fallback ?? anyFallback;
    }

    /// <summary>
    /// True only for a JSON boolean true; a missing key, the string "true" or any other type reads
    /// as false.
    /// </summary>
    private static bool GetJsonBool(JsonObject obj, string property) =>
        obj.TryGetPropertyValue(property, out var node) && node is JsonValue value && value.TryGetValue(out bool result) && result;

    /// <summary>
    /// Returns the value only when the property is a JSON string; numbers and other types read as
    /// null.
    /// </summary>
    private static string? GetJsonString(JsonObject obj, string property) =>
        obj.TryGetPropertyValue(property, out var node) && node is JsonValue value && value.TryGetValue(out string? result) ? result : null;

    /// <summary>
    /// Sends the invitation email and records the outcome in EmailSent and EmailError on the DTO;
    /// errors are reported there rather than thrown. It returns without touching those fields when
    /// there is no recipient, device id or parsable studio.
    /// </summary>
    private async Task AttachEmailResultAsync(InvitationDto dto, McsConfig config)
    {
        if (string.IsNullOrEmpty(dto.Email) || string.IsNullOrEmpty(dto.DeviceId) || !TryParseStudioNumber(dto.StudioId, out var studio))
            return;

        var emailConfig = config.EmailSenderConfigs.FirstOrDefault(c =>
            c.HybridDeviceId == dto.DeviceId && c.Studio == studio);

        if (emailConfig == null)
        {
            using (DeviceLogScope(dto.DeviceId))
                _logger.LogWarning("Cannot send invitation email for {DeviceStudio}: no email sender configured.",
                    DeviceStudioLabel(config, dto.DeviceId, studio));

            dto.EmailSent  = false;
            dto.EmailError = "No email sender is configured for this device/studio.";
            return;
        }

        var webRtcBaseUrl = config.WebRtc?.Settings?.BaseUrl;

        if (string.IsNullOrEmpty(webRtcBaseUrl))
        {
            using (DeviceLogScope(dto.DeviceId))
                _logger.LogWarning("Cannot send invitation email for {DeviceStudio}: no public WebRTC base URL configured.",
                    DeviceStudioLabel(config, dto.DeviceId, studio));

            dto.EmailSent  = false;
            dto.EmailError = "No public WebRTC base URL is configured (Config.WebRtc.Settings.BaseUrl).";
            return;
        }

        // Builds the sender settings from the per-studio config, decrypting the stored password
        // and the Graph secret; a missing value is passed to DecryptPassword as an empty string.
        var email = new EmailSenderConfig
        {
            SmtpServerAddress      = emailConfig.SmtpServer,
            SmtpServerPort         = emailConfig.SmtpServerPort,
            SenderDisplayName      = emailConfig.EmailDisplayName,
            SenderMail             = emailConfig.EmailAddress,
            SenderPassword         = McsConfigReader.DecryptPassword(emailConfig.EmailPasswordEnc ?? string.Empty),
            UseSslTlsEncryption    = emailConfig.UseSslTlsEncryption,
            UseAuthentication      = emailConfig.UseAuthentication,
            CheckCertificateRevocation = emailConfig.CheckCertificateRevocation,
            GraphApiClientId       = emailConfig.GraphApiClientId,
            GraphApiTenantId       = emailConfig.GraphApiTenantId,
            GraphApiAppSecret      = McsConfigReader.DecryptPassword(emailConfig.GraphApiAppSecret ?? string.Empty),
            SendMethod             = emailConfig.SendMethod,
            ExpirationDate         = emailConfig.ExpirationDate
        };

        var link = BuildInvitationLink(webRtcBaseUrl, dto.Id, dto.DeviceId, studio);

        // Content is chosen in this order: the per-request override, then the template named by
        // EmailTemplateId, then the fallback template. A named template that is missing or
        // malformed does not reach the fallback, because the next block runs only when no id was
        // given; it leads to the configured template path instead.
        var content = dto.EmailOverride;

        if (content == null && !string.IsNullOrEmpty(dto.EmailTemplateId))
        {
            var contentRecord = _configReader.GetTemplateById("SavedEmailTemplates", dto.EmailTemplateId);

            if (contentRecord != null)
            {
                try
                {
                    content = JsonSerializer.Deserialize<EmailContentDto>(
                        contentRecord.ToJsonString(), JsonOpts);
                }
                catch (JsonException ex)
                {
                    _logger.LogWarning(ex, "Malformed email template JSON for template {EmailTemplateId}, falling back to the default MCS-style template.", dto.EmailTemplateId);
                }
            }
        }

        if (content == null && string.IsNullOrEmpty(dto.EmailTemplateId))
        {
            var fallbackRecord = ResolveFallbackEmailTemplateRecord(dto.DeviceId, dto.StudioId);

            if (fallbackRecord != null)
            {
                try
                {
                    content = JsonSerializer.Deserialize<EmailContentDto>(
                        fallbackRecord.ToJsonString(), JsonOpts);
                }
                catch (JsonException ex)
                {
                    _logger.LogWarning(ex, "Malformed fallback email template JSON, falling back to the default MCS-style template.");
                }
            }
        }

        SendEmailResult result;

        if (content != null)
        {
            // Signature fields from a referenced signature record replace the template's embedded
            // ones before rendering.
            ResolveSignatureFields(content);

            var qrCid          = "qr" + Guid.NewGuid().ToString("N") + "@webrtc-invite";
            // The language for placeholders and button text prefers the template's fallbackLang,
            // then the invitation's Lang, then the template's own Lang.
            var mustacheContext = BuildMustacheContext(dto, config, link, qrCid, content.FallbackLang ?? dto.Lang ?? content.Lang);
            var renderedSubject = FillMustache(content.Subject ?? "", mustacheContext);

            var sigLogoCid = "sig" + Guid.NewGuid().ToString("N") + "@webrtc-invite";

            byte[]? sigLogoBytes;
            string  sigLogoContentType;

            if (!content.SigEnabled || content.HideSignature)
            {
                sigLogoBytes       = null;
                sigLogoContentType = "image/png";
            }
            else
            {
                (sigLogoBytes, sigLogoContentType) = GetLogoBytes(content.SigLogoUrl);
            }

            // Body values are HTML-encoded except link and qrcode, which are already HTML
            // fragments. The subject above uses the raw values.
            var bodyContext = mustacheContext.ToDictionary(
                kv => kv.Key,
                kv => kv.Key is "link" or "qrcode" ? kv.Value : WebUtility.HtmlEncode(kv.Value));

            // Editor token pills are flattened to plain placeholders first, so FillMustache can
            // replace them.
            var renderedBody = FillMustache(StripTokenPills(content.Body ?? ""), bodyContext);

            var html = TrailingEditorBr.Replace(renderedBody, "")
                       + BuildSignatureHtml(content, sigLogoBytes != null ? sigLogoCid : null)
                       + (content.IcsEnabled ? BuildIcsButtonHtml(BuildInvitationIcsLink(webRtcBaseUrl, dto.Id, dto.DeviceId, studio), string.IsNullOrWhiteSpace(content.IcsButtonLabel) ? "Add to calendar" : content.IcsButtonLabel!) : "");

            // A body flagged for right-to-left text is wrapped in an RTL container. The signature
            // keeps its own LTR wrapper inside it.
            if ((content.Body ?? "").Contains("data-dir-auto=\"1\"", StringComparison.Ordinal))
                html = "<div dir=\"rtl\" style=\"direction:rtl;text-align:right\">" + html + "</div>";

            // The QR image and the logo are attached only when the final HTML actually refers to
            // their content ids. The QR appears only when the body used the qrcode placeholder.
            var includeQr      = html.Contains("cid:" + qrCid, StringComparison.Ordinal);
            var includeSigLogo = sigLogoBytes != null && html.Contains("cid:" + sigLogoCid, StringComparison.Ordinal);

            var mailOptions = new SendEmailOptions
            {
                TargetDisplayName  = dto.Name,
                TargetMail         = dto.Email,
                Subject            = renderedSubject,
                BodyFormat         = TextFormat.Html,
                BodyText           = html,
                CreateQr           = includeQr,
                QrImageBytes       = includeQr ? Services.Email.QRHelper.GenerateQr(link) : null,
                QrContentId        = includeQr ? qrCid : null,
                CreateSigLogo      = includeSigLogo,
                SigLogoImageBytes  = includeSigLogo ? sigLogoBytes : null,
                SigLogoContentId   = includeSigLogo ? sigLogoCid : null,
                SigLogoContentType = sigLogoContentType,
                IcsAttachmentBytes = content.IcsEnabled ? BuildIcsBytes(dto) : null,
                IcsAttachmentFileName = content.IcsEnabled ? "invitation.ics" : null
            };

            result = await _invitationSender.CreateSender(email).Send(mailOptions);
        }
        else
        {
            // Configured path, used when no stored content applies. It takes the per-device and
            // per-studio subject and body, falling back to the defaults for each field separately.
            // The full name goes into FirstName, and LastName is left empty.
            var templateConfig = config.WebRtc?.EmailTemplates
                .FirstOrDefault(t => t.HybridDeviceId == dto.DeviceId && t.Studio == studio);

            var template = new WebRtcInvitationTemplate
            {
                SubjectTemplate = !string.IsNullOrEmpty(templateConfig?.SubjectTemplate)
                    ? templateConfig!.SubjectTemplate
                    : WebRtcInvitationTemplate.DefaultTemplate.SubjectTemplate,
                BodyTemplate = !string.IsNullOrEmpty(templateConfig?.BodyTemplate)
                    ? templateConfig!.BodyTemplate
                    : WebRtcInvitationTemplate.DefaultTemplate.BodyTemplate
            };

            var info = new WebRtcInvitationInfo
            {
                TargetMail = dto.Email,
                Link       = link,
                Label      = dto.Label,
                FirstName  = dto.Name,
                LastName   = ""
            };

            result = await _invitationSender.SendInvitation(email, template, info);
        }

        dto.EmailSent  = result.Success;
        dto.EmailError = result.Success ? null : result.ErrorMessage;

        if (result.Success)
            using (DeviceLogScope(dto.DeviceId))
                _logger.LogInformation("Invitation email sent for {DeviceStudio} to {Email}.", DeviceStudioLabel(config, dto.DeviceId, studio), dto.Email);
        else
            using (DeviceLogScope(dto.DeviceId))
                _logger.LogWarning("Invitation email failed for {DeviceStudio} to {Email}: {Error}", DeviceStudioLabel(config, dto.DeviceId, studio), dto.Email, result.ErrorMessage);
    }

    /// <summary>
    /// Matches placeholders such as "{{name}}" or "{{ name }}"; the name may contain only word
    /// characters.
    /// </summary>
    private static readonly Regex MustachePlaceholder = new(@"\{\{\s*(\w+)\s*\}\}", RegexOptions.Compiled);
    /// <summary>
    /// Matches one break tag (br, br/ or br /) at the very end, including trailing whitespace,
    /// which the editor tends to leave after the body.
    /// </summary>
    private static readonly Regex TrailingEditorBr    = new(@"(<br\s*/?>)\s*$", RegexOptions.Compiled | RegexOptions.IgnoreCase);

    /// <summary>
    /// Matches an editor pill span that carries a data-token attribute, together with one following
    /// non-breaking space, and captures the token value.
    /// </summary>
    private static readonly Regex TokenPill = new(
        @"<span[^>]*data-token=""([^""]*)""[^>]*>.*?</span>(?:&nbsp;)?",
        RegexOptions.Compiled | RegexOptions.Singleline);

    /// <summary>
    /// Case-insensitive binding lets camelCase template and signature JSON fill the PascalCase DTO
    /// properties.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new() { PropertyNameCaseInsensitive = true };

    /// <summary>
    /// Shape of a stored signature record. When a key is absent, the logo height defaults to 28 and
    /// the divider to on.
    /// </summary>
    private sealed class SignatureRecordDto
    {
        public string? Name      { get; set; }
        public string? Contact   { get; set; }
        public string? LogoUrl   { get; set; }
        public int?    TextSize  { get; set; }
        public int     LogoHeight { get; set; } = 28;
        public bool    Divider   { get; set; } = true;
        public bool    Hidden    { get; set; }
    }

    /// <summary>
    /// Join-button text by language; BuildMustacheContext uses German for an unknown or null
    /// language.
    /// </summary>
    private static readonly Dictionary<string, string> LinkButtonLabels = new()
    {
        ["de"] = "Teilnehmen",
        ["en"] = "Join",
        ["es"] = "Unirse",
        ["fr"] = "Participer",
        ["it"] = "Partecipa"
    };

    /// <summary>
    /// City names by timezone id and then by language. Only German, English, Spanish and French are
    /// present, so other languages resolve to English in TzCityLabel.
    /// </summary>
    private static readonly Dictionary<string, Dictionary<string, string>> TzCityTranslations = new()
    {
        ["Europe/Rome"]     = new() { ["de"] = "Rom",         ["en"] = "Rome",       ["es"] = "Roma",            ["fr"] = "Rome" },
        ["Europe/Warsaw"]   = new() { ["de"] = "Warschau",    ["en"] = "Warsaw",     ["es"] = "Varsovia",        ["fr"] = "Varsovie" },
        ["Europe/Vienna"]   = new() { ["de"] = "Wien",        ["en"] = "Vienna",     ["es"] = "Viena",           ["fr"] = "Vienne" },
        ["Europe/Athens"]   = new() { ["de"] = "Athen",       ["en"] = "Athens",     ["es"] = "Atenas",          ["fr"] = "Athènes" },
        ["Europe/Moscow"]   = new() { ["de"] = "Moskau",      ["en"] = "Moscow",     ["es"] = "Moscú",           ["fr"] = "Moscou" },
        ["Africa/Cairo"]    = new() { ["de"] = "Kairo",       ["en"] = "Cairo",      ["es"] = "El Cairo",        ["fr"] = "Le Caire" },
        ["Asia/Jerusalem"]  = new() { ["de"] = "Jerusalem",   ["en"] = "Jerusalem",  ["es"] = "Jerusalén",       ["fr"] = "Jérusalem" },
        ["Asia/Riyadh"]     = new() { ["de"] = "Riad",        ["en"] = "Riyadh",     ["es"] = "Riad",            ["fr"] = "Riyad" },
        ["Asia/Karachi"]    = new() { ["de"] = "Karatschi",   ["en"] = "Karachi",    ["es"] = "Karachi",         ["fr"] = "Karachi" },
        ["Asia/Kolkata"]    = new() { ["de"] = "Neu-Delhi",   ["en"] = "New Delhi",  ["es"] = "Nueva Delhi",     ["fr"] = "New Delhi" },
        ["Asia/Singapore"]  = new() { ["de"] = "Singapur",    ["en"] = "Singapore",  ["es"] = "Singapur",        ["fr"] = "Singapour" },
        ["Asia/Hong_Kong"]  = new() { ["de"] = "Hongkong",    ["en"] = "Hong Kong",  ["es"] = "Hong Kong",       ["fr"] = "Hong Kong" },
        ["Asia/Shanghai"]   = new() { ["de"] = "Peking",      ["en"] = "Beijing",    ["es"] = "Pekín",           ["fr"] = "Pékin" },
        ["Asia/Seoul"]      = new() { ["de"] = "Seoul",       ["en"] = "Seoul",      ["es"] = "Seúl",            ["fr"] = "Séoul" },
        ["Asia/Tokyo"]      = new() { ["de"] = "Tokio",       ["en"] = "Tokyo",      ["es"] = "Tokio",           ["fr"] = "Tokyo" },
        ["Pacific/Auckland"] = new() { ["de"] = "Auckland",   ["en"] = "Auckland",   ["es"] = "Auckland",        ["fr"] = "Auckland" },
        ["America/Mexico_City"] = new() { ["de"] = "Mexiko-Stadt", ["en"] = "Mexico City", ["es"] = "Ciudad de México", ["fr"] = "Mexico" },
        ["America/New_York"]    = new() { ["de"] = "New York",  ["en"] = "New York",   ["es"] = "Nueva York",     ["fr"] = "New York" },
        ["America/Bogota"]      = new() { ["de"] = "Bogotá",    ["en"] = "Bogotá",     ["es"] = "Bogotá",         ["fr"] = "Bogota" },
        ["America/Sao_Paulo"]   = new() { ["de"] = "São Paulo", ["en"] = "São Paulo",  ["es"] = "São Paulo",      ["fr"] = "São Paulo" },
    };

    /// <summary>
    /// Builds the values for every placeholder a template can use: invitation fields, device and
    /// studio names, formatted validity, city label, GMT offset, and HTML for the join button and
    /// the QR image that refers to the inline content id.
    /// </summary>
    private Dictionary<string, string> BuildMustacheContext(
        InvitationDto dto, McsConfig config, string link,
        string qrContentId, string lang)
    {
        var deviceName = config.HybridDevices.FirstOrDefault(d => d.Id == dto.DeviceId)?.DeviceName ?? "";
        var studioName = GetStudioDisplayName(config, dto.DeviceId!, dto.StudioId!);

        // An empty timezone is treated as "UTC", for both the offset and the city label.
        var tz = string.IsNullOrEmpty(dto.Timezone) ? "UTC" : dto.Timezone;
        var gmtOffset = "";

        try
        {
            var info = TimeZoneInfo.FindSystemTimeZoneById(tz);
            // Uses the offset in effect at the moment the mail is built. Hours and minutes come
            // from the absolute value: +1h gives "GMT+1", -3:30 gives "GMT-3:30", and +5:45 gives
            // "GMT+5:45". An unknown or invalid zone leaves the value empty.
            var offset = info.GetUtcOffset(DateTime.UtcNow);
            var sign = offset >= TimeSpan.Zero ? "+" : "-";
            var abs  = offset.Duration();
            gmtOffset = "GMT" + sign + abs.Hours + (abs.Minutes > 0 ? ":" + abs.Minutes.ToString("00") : "");
        }
        catch (TimeZoneNotFoundException)
        {
        }
        catch (InvalidTimeZoneException)
        {
        }

        var buttonLabel = LinkButtonLabels.TryGetValue(lang ?? "de", out var label) ? label : LinkButtonLabels["de"];
        var linkButtonHtml = $"<a href=\"{link}\" target=\"_blank\" style=\"display:inline-block;padding:1px 10px;border-radius:4px;background:#E3000B;color:#fff;text-decoration:none;font-weight:600;font-size:11.5px;line-height:1.4\">{buttonLabel}</a>";

        return new Dictionary<string, string>
        {
            ["name"]        = dto.Name ?? "",
            ["label"]       = dto.Label ?? "",
            ["description"] = dto.Description ?? "",
            ["device"]      = deviceName,
            ["studio"]      = studioName,
            ["link"]        = linkButtonHtml,
            ["validFrom"]   = FormatInvitationDate(dto.ValidStart),
            ["validTo"]     = FormatInvitationDate(dto.ValidEnd),
            ["timezone"]    = TzCityLabel(tz, lang),
            ["gmt"]         = gmtOffset,
            ["qrcode"]      = $"<a href=\"{link}\" target=\"_blank\" style=\"display:inline-block;text-decoration:none\"><img src=\"cid:{qrContentId}\" alt=\"QR\" style=\"display:block;margin-top:6px;width:90px;height:90px;border:0\"></a>"
        };
    }

    /// <summary>
    /// Reformats the wall-clock strings from the DTO without any zone conversion; empty or
    /// unparsable input gives an empty string.
    /// </summary>
    internal static string FormatInvitationDate(string? isoLike)
    {
        if (string.IsNullOrEmpty(isoLike) ||
            !DateTime.TryParse(isoLike, CultureInfo.InvariantCulture, DateTimeStyles.None, out var dt))
            return "";

        return dt.ToString("dd.MM.yyyy HH:mm", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Known ids return the city in the requested language, or in English when that language is
    /// missing. Unknown ids use the last path segment with underscores turned into spaces, so
    /// "America/Argentina/Buenos_Aires" gives "Buenos Aires".
    /// </summary>
    private static string TzCityLabel(string tzId, string lang)
    {
        if (tzId == "UTC") return "UTC";

        var fallback = tzId.Contains('/') ? tzId[(tzId.LastIndexOf('/') + 1)..].Replace('_', ' ') : tzId;

        if (TzCityTranslations.TryGetValue(tzId, out var translations))
        {
            var resolvedLang = !string.IsNullOrEmpty(lang) && translations.ContainsKey(lang) ? lang : "en";
            return translations[resolvedLang];
        }

        return fallback;
    }

    /// <summary>
    /// Unknown placeholder names are left in the text unchanged instead of being removed.
    /// </summary>
    private static string FillMustache(string template, Dictionary<string, string> ctx) =>
        MustachePlaceholder.Replace(template, m =>
            ctx.TryGetValue(m.Groups[1].Value, out var val) ? val : m.Value);

    /// <summary>
    /// Repeats the replacement until a pass changes nothing, so pills that only become matchable
    /// after an earlier replacement are also flattened. Each pill becomes its token value followed
    /// by a space.
    /// </summary>
    private static string StripTokenPills(string html)
    {
        var result = html ?? "";
        string prev;
        do
        {
            prev   = result;
            result = TokenPill.Replace(result, m => m.Groups[1].Value + " ");
        }
        while (result != prev);
        return result;
    }

    /// <summary>
    /// Has no effect when there is no SignatureId or the record is missing, and keeps the
    /// template's embedded fields when the JSON is malformed. A found record also turns the
    /// signature on, though HideSignature is still checked later.
    /// </summary>
    private void ResolveSignatureFields(EmailContentDto content)
    {
        if (string.IsNullOrEmpty(content.SignatureId)) return;

        try
        {
            var sigRecord = _configReader.GetTemplateById("Signatures", content.SignatureId);

            if (sigRecord == null) return;

            var sig = JsonSerializer.Deserialize<SignatureRecordDto>(
                sigRecord.ToJsonString(), JsonOpts);

            if (sig == null) return;

            content.SigEnabled    = true;
            content.SigName       = sig.Name;
            content.SigContact    = sig.Contact;
            content.SigLogoUrl    = sig.LogoUrl;
            content.SigLogoHeight = sig.LogoHeight > 0 ? sig.LogoHeight : 28;
            content.SigTextSize   = sig.TextSize;
            content.SigDivider    = sig.Divider;
        }
        catch (JsonException ex)
        {
            _logger.LogWarning(ex, "Malformed signature JSON for signature {SignatureId}, falling back to the template's own embedded signature fields.", content.SignatureId);
        }
    }

    /// <summary>
    /// Returns the logo bytes and a MIME type, or null bytes with "image/png" when there is no URL,
    /// the file is missing, or decoding or reading fails.
    /// </summary>
    private (byte[]? data, string contentType) GetLogoBytes(string? logoUrl)
    {
        if (string.IsNullOrEmpty(logoUrl))
            return (null, "image/png");

        try
        {
            if (logoUrl.StartsWith("data:", StringComparison.OrdinalIgnoreCase))
            {
                var comma = logoUrl.IndexOf(',');

                if (comma < 0)
                    return (null, "image/png");

                // For a data URL, the text between "data:" and the comma is the header, and its
                // part before the first semicolon is the MIME type. "image/jpeg;base64" gives
                // "image/jpeg".
                var header       = logoUrl.Substring(5, comma - 5);
                var mimeType     = header.Split(';')[0];
                var imageBytes      = Convert.FromBase64String(logoUrl.Substring(comma + 1));

                return (imageBytes, string.IsNullOrEmpty(mimeType) ? "image/png" : mimeType);
            }

            // Any other value is read as a path under the web root. Leading slashes are trimmed so
            // that Path.Combine does not treat it as absolute; "/img/logo.png" becomes
            // WebRootPath/img/logo.png.
            var filePath = Path.Combine(_env.WebRootPath, logoUrl.TrimStart('/').Replace('/', Path.DirectorySeparatorChar));

            if (!System.IO.File.Exists(filePath))
                return (null, "image/png");

            var bytes = System.IO.File.ReadAllBytes(filePath);
            var ext = Path.GetExtension(filePath).TrimStart('.').ToLowerInvariant();
            // The MIME type comes from the file extension, and unrecognised extensions are sent as
            // PNG.
            var ct = ext switch
            {
                "png"              => "image/png",
                "jpg" or "jpeg"    => "image/jpeg",
                "gif"              => "image/gif",
                "svg"              => "image/svg+xml",
                "webp"             => "image/webp",
                _                  => "image/png"
            };

            return (bytes, ct);
        }
        catch (Exception ex) when (ex is FormatException || ex is IOException || ex is UnauthorizedAccessException)
        {
            _logger.LogWarning(ex, "Failed to load signature logo bytes for {LogoUrl}", logoUrl);
            return (null, "image/png");
        }
    }

    /// <summary>
    /// Renders the signature as a one-row table with the logo cell on the left and the text cell on
    /// the right; it returns an empty string when the signature is off or hidden.
    /// </summary>
    private static string BuildSignatureHtml(EmailContentDto content, string? logoContentId)
    {
        if (!content.SigEnabled || content.HideSignature)
            return "";

        // The default text size is 13px. The contact line is half a pixel smaller, so 13 gives
        // "12.5", formatted with the invariant culture to keep the decimal point.
        var textSize   = content.SigTextSize is > 0 ? content.SigTextSize.Value : 13;
        var fontSize   = $";font-size:{textSize}px";
        var fontSizeSm = (textSize - .5).ToString(CultureInfo.InvariantCulture);
        var logoHeight = content.SigLogoHeight > 0 ? content.SigLogoHeight : 28;

        // Prefers the embedded logo's content id; otherwise it uses the logo URL directly, and
        // otherwise shows no logo cell.
        var logoSrc = logoContentId != null ? "cid:" + logoContentId
                    : !string.IsNullOrEmpty(content.SigLogoUrl) ? content.SigLogoUrl
                    : null;

        var dividerCss = content.SigDivider
            ? "border-top:1px solid #ddd;padding-top:12px"
            : "padding-top:12px";

        var nameHtml    = !string.IsNullOrEmpty(content.SigName)
            ? $"<div style=\"font-weight:700{fontSize}\">{content.SigName}</div>"
            : "";

        var contactHtml = !string.IsNullOrEmpty(content.SigContact)
            ? $"<div style=\"color:#666;font-size:{fontSizeSm}px\">{content.SigContact}</div>"
            : "";

        var logoTd   = logoSrc != null
            ? $"<td style=\"vertical-align:middle;padding-right:14px\"><img src=\"{logoSrc}\" alt=\"Logo\" style=\"height:{logoHeight}px;display:block\"></td>"
            : "";

        // The vertical separator line appears only when a logo cell sits on its left.
        var rightTdStyle = logoSrc != null
            ? "vertical-align:middle;border-left:1px solid #ddd;padding-left:14px"
            : "vertical-align:middle";

        return $"<div dir=\"ltr\" style=\"direction:ltr;text-align:left\"><table style=\"margin-top:24px;{dividerCss}\"><tr>{logoTd}<td style=\"{rightTdStyle}\">{nameHtml}{contactHtml}</td></tr></table></div>";
    }

    /// <summary>
    /// Builds a single-event calendar file with CRLF line breaks and UTC times. A missing start
    /// means now, and a missing end means one hour after the start.
    /// </summary>
    private static byte[] BuildIcsBytes(InvitationDto dto)
    {
        static string FmtUtc(DateTime d) =>
            d.ToUniversalTime().ToString("yyyyMMddTHHmmss", CultureInfo.InvariantCulture) + "Z";

        // Backslashes are escaped first so that the backslashes added for semicolons, commas and
        // newlines are not doubled.
        static string IcsEscape(string s) =>
            s.Replace("\\", "\\\\").Replace(";", "\\;").Replace(",", "\\,").Replace("\n", "\\n");

        var dtstart = ParseToUtc(dto.ValidStart, dto.Timezone) ?? DateTime.UtcNow;
        var dtend   = ParseToUtc(dto.ValidEnd,   dto.Timezone) ?? dtstart.AddHours(1);
        // The summary is the label, then the name, then a fixed text.
        var summary = string.IsNullOrEmpty(dto.Label) ? (dto.Name ?? "WebRTC Invitation") : dto.Label;
        // The UID reuses the invitation id, so resending the same invitation produces the same
        // event UID.
        var uid     = (dto.Id ?? Guid.NewGuid().ToString()) + "@invitations.example";

        var ics = string.Join("\r\n", new[]
        {
            "BEGIN:VCALENDAR",
            "VERSION:2.0",
            "PRODID:-//GARVIDEX//WebRTC Invitation//DE",
            "CALSCALE:GREGORIAN",
            "METHOD:PUBLISH",
            "BEGIN:VEVENT",
            $"UID:{uid}",
            $"DTSTAMP:{FmtUtc(DateTime.UtcNow)}",
            $"DTSTART:{FmtUtc(dtstart)}",
            $"DTEND:{FmtUtc(dtend)}",
            $"SUMMARY:{IcsEscape(summary)}",
            $"LOCATION:{IcsEscape("")}",
            $"DESCRIPTION:{IcsEscape(dto.Description ?? "")}",
            "END:VEVENT",
            "END:VCALENDAR"
        });

        return System.Text.Encoding.UTF8.GetBytes(ics);
    }

    private static string BuildIcsButtonHtml(string icsLink, string label)
    {
        return $"<div style=\"margin-top:28px;margin-bottom:20px\"><a href=\"{icsLink}\" target=\"_blank\" style=\"display:inline-block;padding:7px 12px;border-radius:6px;background:#F0F1F3;color:#3A3F47;border:1px solid #D8DBE0;text-decoration:none;font-weight:600;font-size:12px\">{label}</a></div>";
    }

    /// <summary>
    /// Produces log text such as "DeviceName / Studio 2", falling back to the device id when the
    /// name is unknown.
    /// </summary>
    private string DeviceStudioLabel(McsConfig config, string deviceId, int studio)
    {
        var deviceName = config.HybridDevices.FirstOrDefault(d => d.Id == deviceId)?.DeviceName;
        return (string.IsNullOrEmpty(deviceName) ? deviceId : deviceName)
            + " / "
            + GetStudioDisplayName(config, deviceId ?? "", (deviceId ?? "") + "_st" + studio.ToString(CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Adds the device id to a logging scope for all entries written inside the using block.
    /// </summary>
    private IDisposable? DeviceLogScope(string deviceId) =>
        _logger.BeginScope(new Dictionary<string, object> { ["DeviceId"] = deviceId });

    /// <summary>
    /// Looks only at the first zone configured for the device and returns "Studio n" when that zone
    /// does not name the studio; an unparsable studio id gives an empty string.
    /// </summary>
    private string GetStudioDisplayName(McsConfig config, string deviceId, string studioId)
    {
        if (!TryParseStudioNumber(studioId, out var studio))
            return "";

        var zone = config.HybridZoneConfigurations.FirstOrDefault(z => z.HybridDeviceId == deviceId);
        var name = zone?.Studios.FirstOrDefault(s => s.Studio == studio)?.Name;

        return name ?? "Studio " + studio;
    }

    /// <summary>
    /// The client receives only an encrypted token built from the row id, device id and studio. It
    /// is escaped for the query string, and a trailing slash on the base URL is dropped to avoid a
    /// double slash.
    /// </summary>
    private static string BuildInvitationLink(string baseUrl, string webRtcLinkId, string hybridDeviceId, int studio)
    {
        var encrypted = WebRtcLinkEncryptionService.EncryptLinkId(webRtcLinkId, hybridDeviceId, studio);

        return baseUrl.TrimEnd('/') + "/webrtc?id=" + Uri.EscapeDataString(encrypted);
    }

    /// <summary>
    /// Uses the same token as the invitation link but points to the calendar endpoint that the
    /// email button opens.
    /// </summary>
    private static string BuildInvitationIcsLink(string baseUrl, string webRtcLinkId, string hybridDeviceId, int studio)
    {
        var encrypted = WebRtcLinkEncryptionService.EncryptLinkId(webRtcLinkId, hybridDeviceId, studio);

        return baseUrl.TrimEnd('/') + "/webrtc/ics?id=" + Uri.EscapeDataString(encrypted);
    }
}
