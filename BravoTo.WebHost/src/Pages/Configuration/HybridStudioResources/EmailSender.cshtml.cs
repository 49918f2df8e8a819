/*
 * Serves the page that edits the e-mail sender of one studio on one hybrid device. Each handler
 * first calls LoadDevice, which checks the device and studio pair and answers 404 when it fails.
 * GET shows the stored sender, or an empty model when none exists. The save handler requires an
 * address before it writes Input through ICollaborationServerConfiguration. The reset handler
 * deletes the stored sender. Both post handlers put a status text into TempData and redirect back
 * to this page.
 */
using BravoTo.Module.Core.Constants;
using BravoTo.WebHost.Models;
using BravoTo.WebHost.Models.ApiModels;
using BravoTo.WebHost.Services.Configuator;

using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;

using System.Threading.Tasks;

namespace BravoTo.WebHost.Pages.Configuration.HybridStudioResources
{
    /// <summary>
    /// Razor page for the e-mail sender of one studio's WebRTC invitations. SendMethod follows
    /// WebRtcInvitationSender: 1 sends through the Graph API, any other value by SMTP.
    /// </summary>
    [Authorize]
    public class EmailSenderModel : PageModel
    {
        /// <summary>
        /// Starts as an empty array, so the breadcrumb is never null, even on a request where
        /// LoadDevice returns false before filling it.
        /// </summary>
        public BreadCrumbInfo[] BreadCrumbInfos { get; set; } = new BreadCrumbInfo[0];

        private readonly ICollaborationServerConfiguration _collaborationServerConfig;

        public EmailSenderModel(ICollaborationServerConfiguration collaborationServerConfig)
        {
            // The injected service reads and writes every setting this page shows.
            _collaborationServerConfig = collaborationServerConfig;
        }

        public int Studio { get; set; }
        [TempData]
        public string StatusMessage { get; set; }

        [BindProperty]
        public EmailSenderConfigModel Input { get; set; }

        public async Task<IActionResult> OnGetAsync(string deviceId, int studio)
        {
            if (!await LoadDevice(deviceId, studio))
                return NotFound();

            // With no stored sender, the form opens on the defaults of a new
            // EmailSenderConfigModel instead of a null Input.
            Input = await _collaborationServerConfig.GetEmailSenderConfig(deviceId, studio) ?? new EmailSenderConfigModel();
            return Page();
        }

        public async Task<IActionResult> OnPostSaveAsync(string deviceId, int studio)
        {
            if (!await LoadDevice(deviceId, studio))
                return NotFound();
            // Every invitation goes out from this address.
            if (string.IsNullOrWhiteSpace(Input.EmailAddress))
                ModelState.AddModelError("Input.EmailAddress", "The sender e-mail address is required.");
            // Returning Page() rather than redirecting keeps the posted values and the added error
            // in the form. The address check above runs before this test, so a blank address alone
            // blocks the save.
            if (!ModelState.IsValid)
                return Page();

            await _collaborationServerConfig.SetEmailSenderConfig(deviceId, studio, Input);

            StatusMessage = "E-mail sender successfully updated.";
            // Redirecting after the post means a browser reload does not send the form again.
            // StatusMessage reaches the next GET through TempData.
            return RedirectToPage();
        }

        public async Task<IActionResult> OnPostResetAsync(string deviceId, int studio)
        {
            if (!await LoadDevice(deviceId, studio))
                return NotFound();

            await _collaborationServerConfig.RemoveEmailSenderConfig(deviceId, studio);

            StatusMessage = "E-mail sender successfully deleted.";
            return RedirectToPage();
        }

        /// <summary>
        /// Same rule as on the other studio resource pages (an existing device, a studio from 1 to
        /// StudioCount); sets the studio and the breadcrumb.
        /// </summary>
        private async Task<bool> LoadDevice(string deviceId, int studio)
        {
            // An empty or null device id skips the lookup and counts as an unknown device.
            var device = string.IsNullOrEmpty(deviceId) ? null : await _collaborationServerConfig.GetHybridDeviceSettings(deviceId);
            // For example, with a device whose type has StudioCount 2, studio 1 or 2 passes, while
            // 0 or 3 returns false and the caller answers NotFound.
            if (device == null || studio < 1 || studio > HybridConstants.HybridDevices[device.DeviceType].StudioCount)
                return false;

            Studio = studio;
            // The third entry links back to the studio overview of this device. The last entry has
            // no Path because it names the page being shown.
            BreadCrumbInfos = new BreadCrumbInfo[]
            {
                new BreadCrumbInfo(){ DisplayName = "Configuration", Path = "/Configuration" },
                new BreadCrumbInfo(){ DisplayName = "Devices", Path = "/Configuration/Devices" },
                new BreadCrumbInfo(){ DisplayName = device.DeviceName ?? "", Path = $"/Configuration/Devices/{deviceId}/{studio}" },
                new BreadCrumbInfo(){ DisplayName = "E-mail sender" },
            };
            return true;
        }
    }
}
