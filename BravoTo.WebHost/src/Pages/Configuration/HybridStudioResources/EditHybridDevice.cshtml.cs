/*
 * Loads a hybrid device's settings for one studio so they can be edited. OnGetAsync takes the
 * device id and studio from the request and clamps the studio to at least 1. It returns 404 when
 * the device is unknown or the studio exceeds its device type's studio count. Otherwise it fills
 * the breadcrumbs and each settings group for that device and studio, then loads the device's zone
 * configurations last. GetStudioNavLabel reads those zones, so before OnGetAsync runs it only
 * yields generic labels.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Extensions.Configuration.UserSecrets;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using BravoTo.WebHost.Models;
using BravoTo.WebHost.Models.ApiModels;
using BravoTo.WebHost.Services.Configuator;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.WebUtilities;
using BravoTo.Module.Core.Constants;
using BravoTo.Module.HybridDatabaseAccess.Models;


namespace BravoTo.WebHost.Pages.Configuration.HybridStudioResources
{
    [Authorize]
    public class EditHybridDeviceModel : PageModel
    {
        private readonly IHostingEnvironment _hostingEnvironment;
        private readonly ICollaborationServerConfiguration _collaborationServerConfig;
        public BreadCrumbInfo[] BreadCrumbInfos { get; set; } = Array.Empty<BreadCrumbInfo>();
        /// <summary>
        /// Starts empty rather than null, so GetStudioNavLabel works before OnGetAsync replaces it
        /// with the device's zone list.
        /// </summary>
        public List<HybridZoneConfigurationInfoModel> ZoneConfigurations { get; set; } = new List<HybridZoneConfigurationInfoModel>();

        public EditHybridDeviceModel(IHostingEnvironment hostingEnvironment, ICollaborationServerConfiguration collaborationServerConfig)
        {
            _hostingEnvironment = hostingEnvironment;
            _collaborationServerConfig = collaborationServerConfig;
        }

        public string DeviceId { get; set; }
        public string DeviceName { get; set; }
        public int Studio { get; set; }
        public int StudioCount { get; set; }

        public TeamsBotRegistrationModel MsTeamsSettings { get; set; }
        public WebRtcClientSettingsModel WebRtcSettings { get; set; }
        public WebRtcEmailTemplate WebRtcMailTemplate { get; set; }
        public EmailSenderConfigModel EmailSenderSettings { get; set; }
        public NdiSettingsModel NdiSettings { get; set; }
        public WhatsAppSettingsModel WhatsAppSettings { get; set; }

        /// <summary>
        /// Returns "Studio N", extended with the zone name and studio name when a zone lists this
        /// studio; for example, studio 2 in zone "North" named "Cam" gives "Studio 2: North/Cam".
        /// </summary>
        public string GetStudioNavLabel(int studio)
        {
            static string CreateGenericLabel(int targetStudio)
            {
                return $"Studio {targetStudio}";
            }

            // When several zones list the studio, the newest TimestampUtc wins, a missing
            // timestamp counts as oldest, and ties go to the lowest ZoneId.
            var matchingZone = ZoneConfigurations?
                .Where(z => z.Studios != null && z.Studios.Any(s => s.Studio == studio))
                .OrderByDescending(z => z.TimestampUtc ?? DateTime.MinValue)
                .ThenBy(z => z.ZoneId)
                .FirstOrDefault();

            if (matchingZone == null)
            {
                return CreateGenericLabel(studio);
            }

            var matchingStudio = matchingZone.Studios?.FirstOrDefault(s => s.Studio == studio);
            // Blank or missing parts are dropped, so a zone with no name but a studio named "Cam"
            // yields "Studio 2: Cam".
            var labelParts = new[]
            {
                matchingZone.ZoneName,
                matchingStudio?.Name
            }.Where(part => !String.IsNullOrWhiteSpace(part)).ToArray();

            // With both the zone name and the studio name blank, the plain "Studio N" label is
            // returned.
            if (labelParts.Length == 0)
            {
                return CreateGenericLabel(studio);
            }

            return CreateGenericLabel(studio) + ": " + String.Join("/", labelParts);
        }

        public async Task<IActionResult> OnGetAsync(string deviceId, int studio)
        {
            DeviceId = deviceId;
            Studio = studio;
            // A studio of 0 or below is treated as studio 1 rather than rejected.
            if(Studio < 1) 
               Studio = 1;

            var settings = await _collaborationServerConfig.GetHybridDeviceSettings(DeviceId);
            // An unknown device ends the request with 404 before any other settings are read.
            if(settings == null)
                return NotFound();
                
            // The studio limit comes from the device type rather than the device itself, and a
            // requested studio above it gives 404.
            StudioCount = HybridConstants.HybridDevices[settings.DeviceType].StudioCount;            
            if(studio > StudioCount)
                return NotFound();

            DeviceName = settings.DeviceName;

            // The last crumb has no Path and shows only the device name.
            BreadCrumbInfos = new[]
            {
                new BreadCrumbInfo() { DisplayName = "Configuration", Path = "/Configuration"},
                new BreadCrumbInfo() { DisplayName = "Devices", Path = "/Configuration/Devices"},
                new BreadCrumbInfo() { DisplayName = DeviceName}
            };

            // Each settings group is fetched for the clamped Studio, one awaited call after
            // another.
            MsTeamsSettings = await _collaborationServerConfig.GetTeamsBotConfig(DeviceId, Studio);
            WebRtcSettings = await _collaborationServerConfig.GetWebRtcClientSettings(DeviceId, Studio);
            WebRtcMailTemplate = await _collaborationServerConfig.GetWebRtcMailTemplate(DeviceId, Studio);
            EmailSenderSettings = await _collaborationServerConfig.GetEmailSenderConfig(DeviceId, Studio);
            NdiSettings = await _collaborationServerConfig.GetNdiSettings(deviceId, Studio);
            WhatsAppSettings = await _collaborationServerConfig.GetWhatsAppSettings(deviceId, Studio, false);
            // Zones are loaded per device, not per studio, because GetStudioNavLabel searches
            // across all studios.
            ZoneConfigurations = await _collaborationServerConfig.GetHybridZoneConfigurations(DeviceId);
            return Page();
        }
    }
}
