/*
 * Serves a Razor page, gated by the MicrosoftTeams feature flag, for editing the Teams bot
 * registration of one studio on a hybrid device. Each handler checks the flag and the
 * deviceId/studio pair through ValidateDeviceSettings, then reads, saves, removes or tests the
 * config through ICollaborationServerConfiguration. Most posts end in a redirect back here and
 * pass their outcome through TempData: StatusMessage, and the "GraphApiTest" entry that OnGetAsync
 * turns back into GraphApiTestResult. Failed checks on a post re-render the page directly after
 * rebuilding the breadcrumbs.
 */
using BravoTo.Module.Core.Constants;
using BravoTo.Module.Core.Models;
using BravoTo.Module.GraphApiInterface.Models;
using BravoTo.WebHost.Extensions;
using BravoTo.WebHost.Models;
using BravoTo.WebHost.Models.ApiModels;
using BravoTo.WebHost.Services.Configuator;

using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.FeatureManagement;

using System.ComponentModel.DataAnnotations;
using System.Threading.Tasks;

namespace BravoTo.WebHost.Pages.Configuration.HybridStudioResources 
{
    [Authorize]
    public class MicrosoftTeamsModel : PageModel
    {
        /// <summary>
        /// Starts empty so the view can enumerate it even when SetBreadCrumbInfo finds no device
        /// and leaves it as is.
        /// </summary>
        public BreadCrumbInfo[] BreadCrumbInfos { get; set; } = new BreadCrumbInfo[0];

        private readonly ICollaborationServerConfiguration _collaborationServerConfig;
        private readonly IFeatureManager _featureManager;

        public MicrosoftTeamsModel(ICollaborationServerConfiguration collaborationServerConfig, IFeatureManager featureManager)
        {
            _collaborationServerConfig = collaborationServerConfig;
            _featureManager = featureManager;
        }

        public int Studio { get; set; }
        public GraphApiAccessTestResult GraphApiTestResult { get; set; }

        /// <summary>
        /// Kept in TempData so the message survives the redirect that ends a handler; when a
        /// handler re-renders instead, the view reads it in the same request.
        /// </summary>
        [TempData]
        public string StatusMessage { get; set; }

        [BindProperty]
        public InputModel Input { get; set; }

        public class InputModel
        {
            [Required]
            [StringLength(30, MinimumLength = 3)]
            public string Name { get; set; }

            /// <summary>
            /// The regex lets each of the four hyphens be left out, but the fixed length of 36
            /// accepts only the form with all four present: 8+4+4+4+12 = 32 hex digits plus 4
            /// hyphens is 36, while the bare 32-digit form fails the length check.
            /// </summary>
            [Required]
            [StringLength(36, MinimumLength = 36)]
            [RegularExpression("^[0-9a-fA-F]{8}[-]?(?:[0-9a-fA-F]{4}[-]?){3}[0-9a-fA-F]{12}$")]
            public string AppId { get; set; }

            [Required]
            [StringLength(36, MinimumLength = 36)]
            [RegularExpression("^[0-9a-fA-F]{8}[-]?(?:[0-9a-fA-F]{4}[-]?){3}[0-9a-fA-F]{12}$")]
            public string TenantId { get; set; }

            [Required]
            public string AppSecret { get; set; }

            [Required]
            [EmailAddress]
            public string UserMail { get; set; }
        }

        /// <summary>
        /// Returns 404 both when the feature is off and when the device or studio is invalid. With
        /// nothing stored, Input is a blank model so the form still binds; the Graph API result
        /// only arrives through TempData after the redirect from OnPostTestGraphApi.
        /// </summary>
        public async Task<IActionResult> OnGetAsync(string deviceId, int studio)
        {
            if (!await _featureManager.IsEnabledAsync("MicrosoftTeams"))
            {
                return NotFound();
            }

            if(!await ValidateDeviceSettings(deviceId, studio))
            {
                return NotFound();
            }

            Studio = studio;

            await SetBreadCrumbInfo(deviceId, studio);

            TeamsBotRegistrationModel msTeamsBotRegistrationModel = await _collaborationServerConfig.GetTeamsBotConfig(deviceId, Studio);

            if (msTeamsBotRegistrationModel != null)
            {
                Input = new InputModel() { 
                    Name = msTeamsBotRegistrationModel.Name,
                    AppId = msTeamsBotRegistrationModel.AppId,
                    TenantId = msTeamsBotRegistrationModel.TenantId,
                    AppSecret = msTeamsBotRegistrationModel.AppSecret,
                    UserMail = msTeamsBotRegistrationModel.TeamsUserMail
                };
            }
            else
            {
                Input = new InputModel();
            }

            GraphApiTestResult = TempData.Get<GraphApiAccessTestResult>("GraphApiTest");
            
            return Page();
        }

        /// <summary>
        /// Invalid input or an unknown device/studio re-renders the posted form with its errors
        /// instead of returning 404; breadcrumbs are rebuilt on this path because otherwise only
        /// OnGetAsync sets them.
        /// </summary>
        public async Task<IActionResult> OnPostSaveAsync(string deviceId, int studio)
        {
            Studio = studio;

            if (!await _featureManager.IsEnabledAsync("MicrosoftTeams"))
            {
                return NotFound();
            }


            if (!ModelState.IsValid || !await ValidateDeviceSettings(deviceId, studio))
            {
                await SetBreadCrumbInfo(deviceId, studio); 
                return Page();
            }

            // UserMail is stored as TeamsUserMail, the same field OnGetAsync reads back.
            TeamsBotRegistrationModel msBotConfig = new TeamsBotRegistrationModel()
            {
                Name = Input.Name,
                AppId = Input.AppId,
                TenantId = Input.TenantId,
                AppSecret = Input.AppSecret,
                TeamsUserMail = Input.UserMail
            };
            
            UpdateMsTeamsBotResult result = await _collaborationServerConfig.SetTeamsBotConfig(deviceId, studio, msBotConfig, true);

            if (result.Success)
            { 
                StatusMessage = "Microsoft Teams settings successfully updated."; 
            }
            else
            {
                // A duplicate App Id re-renders the page so the user keeps the entered values and
                // can change the id; any other error code is shown in the message and still ends
                // in the redirect below.
                switch (result.ErrorCode)
                {
                    case UpdateMsTeamsBotErrorCode.APP_ID_ALREADY_USED:
                        StatusMessage = $"Error: App Id {Input.AppId} already used!";
                        await SetBreadCrumbInfo(deviceId, studio); 
                        return Page();

                    default: StatusMessage = $"Error: Update Teams bot settings ({result.ErrorCode})"; break;
                }
            }

            return RedirectToPage();
        }

        public async Task<IActionResult> OnPostResetAsync(string deviceId, int studio)
        {
            Studio = studio;

            if (!await _featureManager.IsEnabledAsync("MicrosoftTeams"))
            {
                return NotFound();
            }

            if(!await ValidateDeviceSettings(deviceId, studio))
            {
                await SetBreadCrumbInfo(deviceId, studio); 
                return Page();
            }

            await _collaborationServerConfig.RemoveTeamsBotConfig(deviceId, studio, true);

            StatusMessage = "Microsoft Teams settings successfully deleted.";

            return RedirectToPage();
        }


        /// <summary>
        /// Stores the service's test result in TempData under "GraphApiTest", the key OnGetAsync
        /// reads after the redirect, so the two keys must match.
        /// </summary>
        public async Task<IActionResult> OnPostTestGraphApi(string deviceId, int studio)
        {
            Studio = studio;

            if (!await _featureManager.IsEnabledAsync("MicrosoftTeams"))
            {
                return NotFound();
            }

            if (!await ValidateDeviceSettings(deviceId, studio))
            {
                await SetBreadCrumbInfo(deviceId, studio); 
                return Page();
            }

            GraphApiTestResult = await _collaborationServerConfig.TestMsTeamsGraphApi(deviceId, studio);

            TempData.Set("GraphApiTest", GraphApiTestResult);

            return RedirectToPage();
        }

        /// <summary>
        /// Accepts a studio only if the device exists and the number lies in 1..StudioCount for its
        /// device type; for example, with a StudioCount of 2, studios 1 and 2 pass while 0 and 3
        /// fail. An empty deviceId is rejected before any lookup.
        /// </summary>
        private async Task<bool> ValidateDeviceSettings(string deviceId, int studio)
        {
            if (string.IsNullOrEmpty(deviceId) || studio < 1)
            {
                return false;
            }

            var deviceSettings = await _collaborationServerConfig.GetHybridDeviceSettings(deviceId);

            if (deviceSettings == null)
            {
                return false;
            }

            int studioCount = HybridConstants.HybridDevices[deviceSettings.DeviceType].StudioCount;

            if (studio > studioCount)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Fetches the device settings again to show the device name, using an empty string when it
        /// has none; the third crumb links to the device's studio page and the last, with no path,
        /// stands for this page. An unknown device leaves the breadcrumbs unchanged.
        /// </summary>
        private async Task SetBreadCrumbInfo(string deviceId, int studio)
        {
            HybridDeviceSettingsModel msBotConfig = await _collaborationServerConfig.GetHybridDeviceSettings(deviceId);

            if (msBotConfig != null)
            {
                BreadCrumbInfos = new BreadCrumbInfo[]
                {
                    new BreadCrumbInfo(){ DisplayName = "Configuration", Path = "/Configuration" },
                    new BreadCrumbInfo(){ DisplayName = "Devices", Path = "/Configuration/Devices" },
                    new BreadCrumbInfo(){ DisplayName = msBotConfig.DeviceName ?? "", Path = $"/Configuration/Devices/{deviceId}/{studio}" },
                    new BreadCrumbInfo(){ DisplayName = "Microsoft Teams" },
                };
            }
        }
    }
}
