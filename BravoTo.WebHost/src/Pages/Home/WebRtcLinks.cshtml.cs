/*
 * Serves the WebRTC links page for one studio of one hybrid device, named by the deviceId and
 * studio query values. It rejects bad input or an unknown device with 404, then loads the device
 * name, a breadcrumb and the studio's database connection details. It checks the database
 * connection and reads sessions only when that check succeeds.
 */
using BravoTo.WebHost.Models;
using BravoTo.WebHost.Models.ApiModels;
using BravoTo.WebHost.Services.Configuator;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using BravoTo.Module.HybridDatabaseAccess.Models;

namespace BravoTo.WebHost.Pages.Home
{
    [Authorize]
    public class WebRtcLinksModel : PageModel
    {
        private readonly ICollaborationServerConfiguration _collaborationServerConfig;

        /// <summary>
        /// Defaults to an empty sequence, so the page shows no links when the database check fails.
        /// </summary>
        public IEnumerable<WebRtcSessionInfoWithLink> Links { get; set; } = Enumerable.Empty<WebRtcSessionInfoWithLink>();

        public WebRtcLinksModel(ICollaborationServerConfiguration collaborationServerConfig)
        {
            _collaborationServerConfig = collaborationServerConfig;
        }

        public BreadCrumbInfo[] BreadCrumbInfos { get; set; }
        public string DeviceName { get; set; }
        public int Studio { get; set; }
        public HybridDatabaseConnectionInfoModel DbConnection { get; set; }
        public Module.HybridDatabaseAccess.Models.CheckDbConnectionResult DbConnectionResult { get; set; }

        public async Task<IActionResult> OnGetAsync(string deviceId, int studio)
        {
            // Studio numbers start at 1; an empty id or a studio of 0 or less returns 404 before
            // any lookup.
            if (string.IsNullOrEmpty(deviceId) || studio < 1)
            {
                return NotFound();
            }

            Studio = studio;

            var deviceSettings = await _collaborationServerConfig.GetHybridDeviceSettings(deviceId);

            if (deviceSettings == null)
            {
                return NotFound();
            }

            DeviceName = deviceSettings.DeviceName;

            BreadCrumbInfos = new BreadCrumbInfo[]
            {
                new BreadCrumbInfo() { DisplayName = "WebRTC Links" }
            };

            DbConnection = await _collaborationServerConfig.GetHybridDatabaseConnection(deviceId, studio);

            // The check result is kept on the page whether it succeeds or fails, so the view can
            // show it in both cases.
            DbConnectionResult = await _collaborationServerConfig.CheckHybridDatabaseConnection(deviceId, studio);

            if (DbConnectionResult.Success)
            {
                var meetings = await _collaborationServerConfig.GetWebRtcSessions(deviceId, studio);

                // Newest sessions come first by CreatedLtc. ToList runs the sort once instead of
                // on each enumeration by the view.
                Links = meetings.OrderByDescending(l => l.CreatedLtc).ToList();
            }

            return Page();
        }
    }
}
