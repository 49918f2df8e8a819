/*
 * Shows and saves three switches that block password login, external login and API access from the
 * public URL. GET copies the current security settings into the form. A valid POST builds a new
 * settings model from the three flags and writes it through the collaboration server
 * configuration. It then redirects back, with the outcome passed in the TempData status message.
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
    public class SecurityModel : PageModel
    {
        private readonly ICollaborationServerConfiguration _collaborationServerConfig;

        public IEnumerable<string> AvailableIps { get; private set; } = Enumerable.Empty<string>();

        public BreadCrumbInfo[] BreadCrumbInfos = new BreadCrumbInfo[]
        {
            new() { DisplayName = "Configuration", Path = "/Configuration" },
            new() { DisplayName = "Security" }
        };

        public SecurityModel(ICollaborationServerConfiguration collaborationServerConfig)
        {
            _collaborationServerConfig = collaborationServerConfig;
        }

        [BindProperty]
        public InputModel Input { get; set; }

        /// <summary>
        /// Kept in TempData so the message set before RedirectToPage is still available after the
        /// redirect.
        /// </summary>
        [TempData]
        public string StatusMessage { get; set; }

        public IActionResult OnGet()
        {
            var settings = _collaborationServerConfig.GetSecuritySettings();

            Input = new InputModel()
            {
                BlockPasswordLoginFromPublicUrl = settings.BlockPasswordLoginFromPublicUrl,
                BlockExternalLoginFromPublicUrl = settings.BlockExternalLoginFromPublicUrl,
                BlockApiAccessFromPublicUrl = settings.BlockApiAccessFromPublicUrl,
            };

            return Page();
        }

        public async Task<IActionResult> OnPostAsync()
        {
            // Invalid posts re-render with the submitted values, since the form needs no other
            // data loaded.
            if (!ModelState.IsValid)
                return Page();

            // Each save carries all three flags exactly as posted, so the stored values are taken
            // from the form as a whole rather than merged with the current settings.
            var settings = new SecuritySettingsModel()
            {
                BlockPasswordLoginFromPublicUrl = Input.BlockPasswordLoginFromPublicUrl,
                BlockExternalLoginFromPublicUrl = Input.BlockExternalLoginFromPublicUrl,
                BlockApiAccessFromPublicUrl = Input.BlockApiAccessFromPublicUrl,
            };
            await _collaborationServerConfig.SetSecuritySettings(settings, writeToConfig: true);

            StatusMessage = "Security settings successfully updated.";
            return RedirectToPage();
        }

        /// <summary>
        /// A bool always holds a value, so Required cannot fail on these; a flag missing from the
        /// post keeps its default of false.
        /// </summary>
        public class InputModel
        {
            [Required]
            public bool BlockPasswordLoginFromPublicUrl { get; set; }
            [Required]
            public bool BlockExternalLoginFromPublicUrl { get; set; }
            [Required]
            public bool BlockApiAccessFromPublicUrl { get; set; }
        }
    }
}
