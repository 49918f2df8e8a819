/*
 * Lists all hybrid devices sorted by name and lets one of them be edited or removed. A GET with a
 * deviceId fills Input from the matching device, which opens that device for editing. Update
 * rejects a name already used by another device, ignoring case, then saves the settings and
 * redirects back to the list. Delete looks the device up first so its name can appear in the
 * message. StatusMessage lives in TempData, so each result is shown after the redirect that
 * follows it.
 */
using BravoTo.WebHost.Models;
using BravoTo.WebHost.Models.ApiModels;
using BravoTo.WebHost.Services.Configuator;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using BravoTo.Module.Core.Models;
using Microsoft.AspNetCore.Mvc.RazorPages;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Threading.Tasks;

namespace BravoTo.WebHost.Pages.Configuration.HybridDevices
{
    [Authorize]
    public class HybridDevicesListModel : PageModel
    {
        private readonly ICollaborationServerConfiguration _collaborationServerConfig;

        [TempData]
        public string StatusMessage { get; set; }

        [BindProperty]
        public InputModel Input { get; set; }

        public BreadCrumbInfo[] BreadCrumbInfos = { new BreadCrumbInfo { DisplayName = "Configuration", Path = "/Configuration" }, new BreadCrumbInfo { DisplayName = "Devices" } };
        public IEnumerable<HybridDeviceSettingsModel> Devices { get; private set; } = Enumerable.Empty<HybridDeviceSettingsModel>();

        public HybridDevicesListModel(ICollaborationServerConfiguration collaborationServerConfig)
        {
            _collaborationServerConfig = collaborationServerConfig;
        }

        public async Task<IActionResult> OnGetAsync(string deviceId)
        {
            var devices = await _collaborationServerConfig.GetHybridDeviceSettings();
            // OrderBy is deferred, so the sort runs when the page enumerates Devices.
            Devices = devices.OrderBy(d => d.DeviceName);
            if (!string.IsNullOrEmpty(deviceId))
            {
                // An unknown deviceId leaves Input null, and the list is shown without a device
                // being edited.
                var device = Devices.FirstOrDefault(d => d.Id == deviceId);
                if (device != null)
                {
                    Input = new InputModel { Id = device.Id, DeviceName = device.DeviceName, DeviceType = device.DeviceType };
                }
            }
            return Page();
        }

        public async Task<IActionResult> OnPostUpdateAsync()
        {
            if (!ModelState.IsValid) return Page();
            // Like adding a device, updating checks that the new name is not used by another device.
            var existingDevices = await _collaborationServerConfig.GetHybridDeviceSettings();
            // Excluding the device's own Id lets a case-only rename pass: renaming "cam1" to
            // "CAM1" matches only the device itself, while a "cam1" stored under another Id fails.
            if (existingDevices.Any(d => d.Id != Input.Id && string.Equals(d.DeviceName, Input.DeviceName, StringComparison.OrdinalIgnoreCase)))
            {
                // The key "Input.DeviceName" attaches the error to the name field of the form.
                ModelState.AddModelError("Input.DeviceName", $"A device named {Input.DeviceName} already exists.");
                // The list is reloaded here because the page is rendered directly instead of
                // through OnGetAsync.
                Devices = existingDevices.OrderBy(d => d.DeviceName);
                return Page();
            }
            // The Id comes from the posted form, together with the new name and type.
            var deviceSettings = new HybridDeviceSettingsModel() { Id = Input.Id, DeviceName = Input.DeviceName, DeviceType = Input.DeviceType };
            await _collaborationServerConfig.SetHybridDeviceSettings(deviceSettings);
            StatusMessage = $"Device {Input.DeviceName} successfully updated.";
            Input = null;
            return LocalRedirect("/Configuration/Devices");
        }

        public IActionResult OnPostCancelEditing()
        {
            Input = null;
            return LocalRedirect("/Configuration/Devices");
        }

        public async Task<IActionResult> OnPostDeleteAsync(string deviceId)
        {
            var device = await _collaborationServerConfig.GetHybridDeviceSettings(deviceId);
            if (device != null)
            {
                // The name is read before removal so the message can still use it.
                var deviceName = device.DeviceName;
                await _collaborationServerConfig.RemoveHybridDeviceSettings(deviceId);
                StatusMessage = $"Device {deviceName} successfully removed.";
            }
            else
            {
                StatusMessage = "Error: Device not found.";
            }
            // Redirects to this page's GET without a deviceId, so no device is open for editing.
            return RedirectToPage();
        }

        public class InputModel
        {
            public string Id { get; set; }
            [Required(ErrorMessage = "The \"Device\" field is requiered")]
            [StringLength(20, ErrorMessage = "The field requires a minimum of 3 characters and a maximum of 20.", MinimumLength = 3)]
            [RegularExpression(@"^[a-zA-Z0-9-.\\/]+$", ErrorMessage = @"The following characters may be entered in the ""Device"" field: a-z A-Z 0-9 . \ / -")]
            public string DeviceName { get; set; }

            [Required]
            public HybridDeviceType DeviceType { get; set; }
        }
    }
}
