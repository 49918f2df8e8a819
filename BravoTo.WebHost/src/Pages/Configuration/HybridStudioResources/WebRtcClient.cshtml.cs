using BravoTo.Module.Core.Constants;
using BravoTo.Module.HybridDatabaseAccess.Models;
using BravoTo.WebHost.Models;
using BravoTo.WebHost.Models.ApiModels;
using BravoTo.WebHost.Services.Configuator;

using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;

using System.Threading.Tasks;

namespace BravoTo.WebHost.Pages.Configuration.HybridStudioResources
{
    /// <summary>
    /// Razor page for one studio's WebRTC guest page (name, website, logo, colours, checkbox options)
    /// and its invitation mail template.
    /// </summary>
    [Authorize]
    public class WebRtcClientModel : PageModel
    {
        public BreadCrumbInfo[] BreadCrumbInfos { get; set; } = new BreadCrumbInfo[0];

        private readonly ICollaborationServerConfiguration _collaborationServerConfig;

        public WebRtcClientModel(ICollaborationServerConfiguration collaborationServerConfig)
        {
            _collaborationServerConfig = collaborationServerConfig;
        }

        public int Studio { get; set; }
        [TempData]
        public string StatusMessage { get; set; }

        /// <summary>
        /// Input.LogoFileName keeps the stored logo through a hidden field; Logo holds a new upload.
        /// </summary>
        [BindProperty]
        public WebRtcClientSettingsModel Input { get; set; }

        [BindProperty]
        public IFormFile Logo { get; set; }

        [BindProperty]
        public WebRtcEmailTemplate MailTemplate { get; set; }

        public async Task<IActionResult> OnGetAsync(string deviceId, int studio)
        {
            if (!await LoadDevice(deviceId, studio))
                return NotFound();

            Input = await _collaborationServerConfig.GetWebRtcClientSettings(deviceId, studio) ?? new WebRtcClientSettingsModel();
            MailTemplate = await _collaborationServerConfig.GetWebRtcMailTemplate(deviceId, studio) ?? new WebRtcEmailTemplate { UseInvitationManagerDefault = true };
            return Page();
        }

        public async Task<IActionResult> OnPostSaveAsync(string deviceId, int studio)
        {
            if (!await LoadDevice(deviceId, studio))
                return NotFound();
            if (!ModelState.IsValid)
                return Page();

            // As on the NDI page: a new upload replaces the logo, a stored name keeps it, neither clears it.
            bool updateLogo = Logo != null || string.IsNullOrEmpty(Input.LogoFileName);
            await _collaborationServerConfig.SetWebRtcClientSettings(deviceId, studio, Input, Logo, updateLogo, MailTemplate);

            StatusMessage = "WebRTC guest page settings successfully updated.";
            return RedirectToPage();
        }

        public async Task<IActionResult> OnPostResetAsync(string deviceId, int studio)
        {
            if (!await LoadDevice(deviceId, studio))
                return NotFound();

            await _collaborationServerConfig.RemoveWebRtcClientSettings(deviceId, studio);

            StatusMessage = "WebRTC guest page settings successfully deleted.";
            return RedirectToPage();
        }

        /// <summary>
        /// Same rule as on the other studio resource pages (an existing device, a studio from 1 to
        /// StudioCount); sets the studio and the breadcrumb.
        /// </summary>
        private async Task<bool> LoadDevice(string deviceId, int studio)
        {
            var device = string.IsNullOrEmpty(deviceId) ? null : await _collaborationServerConfig.GetHybridDeviceSettings(deviceId);
            if (device == null || studio < 1 || studio > HybridConstants.HybridDevices[device.DeviceType].StudioCount)
                return false;

            Studio = studio;
            BreadCrumbInfos = new BreadCrumbInfo[]
            {
                new BreadCrumbInfo(){ DisplayName = "Configuration", Path = "/Configuration" },
                new BreadCrumbInfo(){ DisplayName = "Devices", Path = "/Configuration/Devices" },
                new BreadCrumbInfo(){ DisplayName = device.DeviceName ?? "", Path = $"/Configuration/Devices/{deviceId}/{studio}" },
                new BreadCrumbInfo(){ DisplayName = "WebRTC guest page" },
            };
            return true;
        }
    }
}
