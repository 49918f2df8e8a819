/*
 * Adds a new hybrid device from a validated form. OnGet only renders the empty form. OnPostAsync
 * first applies the InputModel attributes, then loads every stored device and rejects the post if
 * any has the same name ignoring case, so "Cam-1" fails against a stored "cam-1". Otherwise it
 * stores the name and type as new device settings and redirects to the configured devices list,
 * with the outcome kept in TempData so it survives that redirect.
 */
using BravoTo.WebHost.Models;
using BravoTo.WebHost.Models.ApiModels;
using BravoTo.WebHost.Services.Configuator;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using BravoTo.Module.Core.Models;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Threading.Tasks;

namespace BravoTo.WebHost.Pages.Configuration.HybridDevices
{
    [Authorize]
    public class AddHybridDeviceModel : PageModel
    {
        private readonly ICollaborationServerConfiguration _collaborationServerConfig;

        public BreadCrumbInfo[] BreadCrumbInfos = { new BreadCrumbInfo { DisplayName = "Configuration", Path = "/Configuration" }, new BreadCrumbInfo { DisplayName = "Devices", Path = "/Configuration/Devices" }, new BreadCrumbInfo { DisplayName = "Add Device" } };
        /// <summary>
        /// Filled only during a post, where it holds the stored devices used for the duplicate-name
        /// check.
        /// </summary>
        public IEnumerable<HybridDeviceSettingsModel> Devices { get; private set; } = Enumerable.Empty<HybridDeviceSettingsModel>();

        public AddHybridDeviceModel(ICollaborationServerConfiguration collaborationServerConfig)
        {
            _collaborationServerConfig = collaborationServerConfig;
        }

        [TempData]
        public string StatusMessage { get; set; }

        [BindProperty]
        public InputModel Input { get; set; }

        public void OnGet()
        {
        }

        public async Task<IActionResult> OnPostAsync()
        {
            if (!ModelState.IsValid) return Page();

            Devices = await _collaborationServerConfig.GetHybridDeviceSettings();
            foreach (var device in Devices)
            {
                // Both names are lowered before comparing, so a name that differs only in case
                // counts as a duplicate.
                if (Input.DeviceName.ToLower() == device.DeviceName.ToLower())
                {
                    StatusMessage = $"Error: Device Name already in use.";
                    return Page();
                }
            }
            // Only name and type are copied; Input.Id is not passed on.
            var newDevice = new HybridDeviceSettingsModel { DeviceName = Input.DeviceName, DeviceType = Input.DeviceType };
            await _collaborationServerConfig.SetHybridDeviceSettings(newDevice);

            StatusMessage = $"Device {Input.DeviceName} successfully created.";

            return RedirectToPage("/Configuration/HybridDevices/ConfiguredDevices");
        }

        public class InputModel
        {
            public string Id { get; set; }
            /// <summary>
            /// Names must be 3 to 20 characters of letters, digits, hyphen, dot, backslash or
            /// slash, so "ab" or "cam 1" fails before the handler runs.
            /// </summary>
            [Required(ErrorMessage = "The \"Device Name\" field is requiered")]
            [StringLength(20, ErrorMessage = "The field requires a minimum of 3 characters and a maximum of 20.", MinimumLength = 3)]
            [RegularExpression(@"^[a-zA-Z0-9-.\\/]+$", ErrorMessage = @"The following characters may be entered in the ""Device Name"" field: a-z A-Z 0-9 . \ / -")]
            public string DeviceName { get; set; }

            [Required]
            public HybridDeviceType DeviceType { get; set; }
        }
    }
}
