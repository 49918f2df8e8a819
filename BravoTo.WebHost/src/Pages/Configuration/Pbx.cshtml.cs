/*
 * Lets an authorized user choose the IP address and port for the PBX connection from the addresses
 * the collaboration server reports. GET copies the current settings into the form. A valid POST
 * writes the chosen address and port back and redirects, with a status message held in TempData.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Threading.Tasks;
using BravoTo.WebHost.CustomValidation;
using BravoTo.WebHost.Models;
using BravoTo.WebHost.Models.ApiModels;
using BravoTo.WebHost.Services.Configuator;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Localization;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Localization;

namespace BravoTo.WebHost.Pages.Configuration
{
    [Authorize]
    public class PbxModel : PageModel
    {
        private readonly ICollaborationServerConfiguration _collaborationServerConfig;

        /// <summary>
        /// Not a bound property, so it is never filled from a post; it stays empty until OnGet or a
        /// failed OnPostAsync loads it from the settings.
        /// </summary>
        public IEnumerable<string> AvailableIps { get; private set; } = Enumerable.Empty<string>();

        public BreadCrumbInfo[] BreadCrumbInfos = new BreadCrumbInfo[]
        {
            new() { DisplayName = "Configuration", Path = "/Configuration" },
            new() { DisplayName = "PBX" }
        };

        public PbxModel(ICollaborationServerConfiguration collaborationServerConfig)
        {
            _collaborationServerConfig = collaborationServerConfig;
        }

        [BindProperty]
        public InputModel Input { get; set; }

        [TempData]
        public string StatusMessage { get; set; }

        public IActionResult OnGet()
        {
            // Read synchronously, while the write in OnPostAsync is awaited.
            var settings = _collaborationServerConfig.GetPbxSettings();

            AvailableIps = settings.AvailableIps;
            Input = new InputModel()
            {
                Ip = settings.Ip,
                Port = settings.Port,
            };

            if (Input.Port <= 0) Input.Port = 5064; // set default if database value is invalid

            return Page();
        }

        public async Task<IActionResult> OnPostAsync()
        {
            // When validation fails, AvailableIps is reloaded so the returned page lists it again.
            if (!ModelState.IsValid)
            {
                AvailableIps = _collaborationServerConfig.GetPbxSettings().AvailableIps;
                return Page();
            }

            // Only the address and port are sent back; the list of available addresses is not part
            // of what is saved.
            var settings = new PbxSettingsModel()
            {
                Ip = Input.Ip,
                Port = Input.Port,
            };
            await _collaborationServerConfig.SetPbxSettings(settings, writeToConfig: true);

            // Stored in TempData so it survives the redirect and is shown on the next GET.
            StatusMessage = "PBX settings successfully updated.";
            return RedirectToPage();
        }

        public class InputModel
        {
            [Required]
            [IpAddress]
            public string Ip { get; set; }

            [Required]
            [Range(0, 65535)]
            public int Port { get; set; }
        }
    }
}
