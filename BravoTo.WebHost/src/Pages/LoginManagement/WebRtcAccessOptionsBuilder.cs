using BravoTo.Module.Core.Constants;
using Newtonsoft.Json;
using BravoTo.WebHost.Models.ApiModels;
using BravoTo.WebHost.Services.Configuator;

namespace BravoTo.WebHost.Pages.LoginManagement
{
    /// <summary>A device entry for the WebRtc access dropdown.</summary>
    public class WebRtcDeviceOption
    {
        /// <summary>Gets or sets the unique device identifier.</summary>
        public string Id { get; set; } = default!;

        /// <summary>Gets or sets the display name of the device (the configured <c>DeviceName</c>).</summary>
        public string Name { get; set; } = default!;

        /// <summary>
        /// Gets or sets the dropdown label. This is the device name alone when the engine type is empty,
        /// otherwise the device name followed by the engine type in parentheses.
        /// </summary>
        public string Label { get; set; } = default!;

        /// <summary>Gets or sets a value indicating whether the device uses zone dependencies (otherwise studios).</summary>
        public bool HasZone { get; set; }
    }

    /// <summary>The parsed hybrid device overview used to populate the WebRtc access controls.</summary>
    public class WebRtcAccessOptionsResult
    {
        /// <summary>Gets or sets the device options.</summary>
        public List<WebRtcDeviceOption> Devices { get; set; } = default!;

        /// <summary>Gets or sets the zones per device as a JSON object (key = device id, "all" = all zones).</summary>
        public string ZonesByDeviceJson { get; set; } = default!;

        /// <summary>
        /// Gets or sets the studios per device as a JSON object (key = device id, "all" = all studios).
        /// Studio values are encoded as <c>"{deviceId}:{studio}"</c>.
        /// </summary>
        public string StudiosByDeviceJson { get; set; } = default!;

        /// <summary>Gets or sets a value indicating whether any device uses zone dependencies (otherwise studios).</summary>
        public bool AnyDeviceHasZone { get; set; }
    }

    /// <summary>Builds the WebRtc access device/zone/studio options from the hybrid agent configuration.</summary>
    internal static class WebRtcAccessOptionsBuilder
    {
        /// <summary>Parses the hybrid device/zone overview from the collaboration server configuration.</summary>
        /// <param name="config">The collaboration server configuration.</param>
        /// <returns>
        /// The device options, the zones/studios per device, and whether any device uses zone dependencies.
        /// A device without zones contributes the studios declared by its device type.
        /// </returns>
        public static async Task<WebRtcAccessOptionsResult> BuildAsync(ICollaborationServerConfiguration config)
        {
            var devices = (await config.GetHybridDeviceSettings()).ToList();
            var multiDevice = devices.Count > 1;

            var zonesByDevice = new Dictionary<string, List<object>>();
            var allZones = new List<object>();
            var studiosByDevice = new Dictionary<string, List<object>>();
            var allStudios = new List<object>();
            var deviceOptions = new List<WebRtcDeviceOption>();
            var anyDeviceHasZone = false;

            foreach (var device in devices)
            {
                var deviceZones = await config.GetHybridZoneConfigurations(device.Id) ?? new List<HybridZoneConfigurationInfoModel>();

                HybridConstants.HybridDevices.TryGetValue(device.DeviceType, out var hybridDevice);

                var zoneOptions = deviceZones.OrderBy(z => z.ZoneId)
                    .Select(z => (object)new
                    {
                        value = $"{device.Id}:{z.ZoneId}",
                        text = multiDevice ? $"{device.DeviceName} – {z.ZoneName}" : z.ZoneName
                    }).ToList();
                zonesByDevice[device.Id] = zoneOptions;
                allZones.AddRange(zoneOptions);

                List<object> studioOptions;
                if (deviceZones.Count > 0)
                {
                    // One label per studio number.
                    // If the same studio number exists in several zones, keep the one belonging to the most
                    // recent zone; ties fall back to the first zone in zone order.
                    studioOptions = deviceZones
                        .Where(z => z.Studios is not null)
                        .SelectMany(z => z.Studios.Select(s => new { Zone = z, Studio = s }))
                        .GroupBy(e => e.Studio.Studio)
                        .Select(g => g.OrderByDescending(e => e.Zone.TimestampUtc ?? DateTime.MinValue)
                            .ThenBy(e => e.Zone.ZoneId)
                            .First())
                        .OrderBy(e => e.Studio.Studio)
                        .Select(e => (object)new
                        {
                            value = $"{device.Id}:{e.Studio.Studio}",
                            text = multiDevice ? $"{device.DeviceName} – {e.Studio.Name}" : e.Studio.Name
                        }).ToList();
                }
                else
                {
                    // Fall back to the studios declared by the device type.
                    var studioCount = hybridDevice?.StudioCount ?? 0;
                    studioOptions = Enumerable.Range(1, studioCount)
                        .Select(n => (object)new
                        {
                            value = $"{device.Id}:{n}",
                            text = multiDevice ? $"{device.DeviceName} – Studio {n}" : $"Studio {n}"
                        }).ToList();
                }
                studiosByDevice[device.Id] = studioOptions;
                allStudios.AddRange(studioOptions);

                var engineType = hybridDevice?.DisplayName ?? string.Empty;
                var hasZone = deviceZones.Count > 0;
                anyDeviceHasZone |= hasZone;

                deviceOptions.Add(new WebRtcDeviceOption
                {
                    Id = device.Id,
                    Name = device.DeviceName,
                    Label = string.IsNullOrEmpty(engineType) ? device.DeviceName : $"{device.DeviceName} ({engineType})",
                    HasZone = hasZone
                });
            }

            zonesByDevice["all"] = allZones;
            studiosByDevice["all"] = allStudios;

            return new WebRtcAccessOptionsResult
            {
                Devices = deviceOptions,
                ZonesByDeviceJson = JsonConvert.SerializeObject(zonesByDevice),
                StudiosByDeviceJson = JsonConvert.SerializeObject(studiosByDevice),
                AnyDeviceHasZone = anyDeviceHasZone
            };
        }
    }
}
