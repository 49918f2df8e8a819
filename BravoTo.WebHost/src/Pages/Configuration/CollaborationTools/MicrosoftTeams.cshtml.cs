/*
 * Edits the Teams connection settings held by the configuration service, behind the MicrosoftTeams
 * feature flag. GET copies the stored settings into the bound Input and fills the list of
 * certificates offered for selection. Save validates the form and writes a new settings model
 * back, and Reset asks the service to clear the settings. Each handler checks the flag first and
 * answers 404 when it is off, so the page and its posts disappear together. Successful posts
 * redirect, so the TempData status message survives to the next GET.
 */
using BravoTo.WebHost.Models;
using BravoTo.WebHost.Models.ApiModels;
using BravoTo.WebHost.Services.Configuator;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.FeatureManagement;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Threading.Tasks;

namespace BravoTo.WebHost.Pages.Configuration.CollaborationTools
{
    [Authorize]
    public class MicrosoftTeamsModel : PageModel
    {
        private readonly ICollaborationServerConfiguration _collaborationServerConfig;
        private readonly IFeatureManager _featureManager;

        public BreadCrumbInfo[] BreadCrumbInfos = new BreadCrumbInfo[]
        {
            new BreadCrumbInfo(){ DisplayName = "Configuration", Path = "/Configuration" },
            new BreadCrumbInfo(){ DisplayName = "Microsoft Teams"},
        };

        public MicrosoftTeamsModel(ICollaborationServerConfiguration collaborationServerConfig, IFeatureManager featureManager)
        {
            _collaborationServerConfig = collaborationServerConfig;
            _featureManager = featureManager;
        }

        [TempData]
        public string StatusMessage { get; set; }


        [BindProperty]
        public InputModel Input { get; set; }


        public class InputModel
        {

            [Required]
            [Url(ErrorMessage = "Please use a fully qualified domain name (e.g. https://www.w3c.org)")]
            [RegularExpression("^https://.*$", ErrorMessage = "Please use secured connection https://")]
            public string ServerUrl { get; set; }
            
            [Required]
            [MinLength(1)]
            public string MediaFqdn { get; set; }

            [Required]
            [MinLength(1)]
            public string Certificate { get; set; }

            [Required]
            [Range(0, 65535)]
            public int InternalMediaPort { get; set; }

            [Required]
            [Range(0, 65535)]
            public int PublicMediaPort { get; set; }

            public bool SkipLocalServerUrlReachableTest { get; set; }
        }

        /// <summary>
        /// Only OnGetAsync fills this, from the stored settings. The list stays empty when no
        /// settings are stored and when a post re-renders the page after failed validation.
        /// </summary>
        public IEnumerable<CertificateInfoModel> AvailableCertificates { get; set; } = Enumerable.Empty<CertificateInfoModel>();

        public async Task<IActionResult> OnGetAsync()
        {
            if (!await _featureManager.IsEnabledAsync(Constants.FeatureFlags.MicrosoftTeams))
            {
                return NotFound();
            }

            TeamsConnectionSettingsModel currentTeamsSettings = _collaborationServerConfig.GetTeamsConnectionSettings();

            // With no stored settings the form starts blank: text fields are null, both ports are
            // 0 and the skip flag is false.
            if (currentTeamsSettings != null)
            {
                Input = new InputModel()
                {
                    ServerUrl = currentTeamsSettings.ServerUrl,
                    Certificate = currentTeamsSettings.Certificate,
                    MediaFqdn = currentTeamsSettings.MediaFqdn,
                    InternalMediaPort = currentTeamsSettings.InternalMediaPort,
                    PublicMediaPort = currentTeamsSettings.PublicMediaPort,
                    SkipLocalServerUrlReachableTest = currentTeamsSettings.SkipLocalServerUrlReachableTest
                };

                AvailableCertificates = currentTeamsSettings.AvailableCertificates;
            }
            else
            {
                Input = new InputModel();
            }

            return Page();
        }


        public async Task<IActionResult> OnPostSaveAsync()
        {
            if (!await _featureManager.IsEnabledAsync(Constants.FeatureFlags.MicrosoftTeams))
            {
                return NotFound();
            }

            // Covers the attribute rules on InputModel. The handler adds no checks of its own.
            if (!ModelState.IsValid)
            {
                return Page();
            }

            TeamsConnectionSettingsModel teamsConnectionSettingsModel = new TeamsConnectionSettingsModel()
            {
                ServerUrl = Input.ServerUrl,
                Certificate = Input.Certificate,
                MediaFqdn = Input.MediaFqdn,
                InternalMediaPort = Input.InternalMediaPort,
                PublicMediaPort = Input.PublicMediaPort,
                SkipLocalServerUrlReachableTest = Input.SkipLocalServerUrlReachableTest
            };

            // The bound values are copied field by field. AvailableCertificates is not part of
            // what gets written.
            await _collaborationServerConfig.SetTeamsConnectionSettings(teamsConnectionSettingsModel, true);

            StatusMessage = "Microsoft Teams connection settings successfully updated.";
            return RedirectToPage();
        }


        public async Task<IActionResult> OnPostResetAsync()
        {
            if (!await _featureManager.IsEnabledAsync(Constants.FeatureFlags.MicrosoftTeams))
            {
                return NotFound();
            }


            // Takes no form data. The status text reports the settings as deleted.
            await _collaborationServerConfig.ResetTeamsConnectionSettings(true);

            StatusMessage = "Microsoft Teams connection settings successfully deleted.";
            return RedirectToPage();
        }
    }
}
