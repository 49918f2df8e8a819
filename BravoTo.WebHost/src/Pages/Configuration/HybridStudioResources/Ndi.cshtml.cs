/*
 * Serves a Razor page for the NDI settings of one studio on a hybrid device: sender name, logo,
 * multi-line flag, source name and URL, and the sender text files base path. Page handlers check
 * the deviceId/studio pair through ValidateDeviceSettings before reading, saving or removing the
 * settings through ICollaborationServerConfiguration, and successful posts redirect back here with
 * StatusMessage in TempData. A separate GET handler returns the available NDI sources as JSON.
 */
using BravoTo.Module.Core.Constants;
using BravoTo.Module.Ndi.Models;
using BravoTo.WebHost.Models;
using BravoTo.WebHost.Models.ApiModels;
using BravoTo.WebHost.Services.Configuator;

using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;

using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace BravoTo.WebHost.Pages.Configuration.HybridStudioResources 
{
    [Authorize]
    public class NdiModel : PageModel
    {
        public BreadCrumbInfo[] BreadCrumbInfos { get; set; } = new BreadCrumbInfo[0];

        private readonly ICollaborationServerConfiguration _collaborationServerConfig;

        public NdiModel(ICollaborationServerConfiguration collaborationServerConfig)
        {
            _collaborationServerConfig = collaborationServerConfig;
        }

        public int Studio { get; set; }
        [TempData]
        public string StatusMessage { get; set; }

        [BindProperty]
        public InputModel Input { get; set; }

        public class InputModel
        {
            public string SenderName { get; set; }

            /// <summary>
            /// Round-trips the stored logo name through the form, so a save without a new upload
            /// can keep the existing logo.
            /// </summary>
            [HiddenInput]
            public string LogoFilePath { get; set; }

            public IFormFile Logo { get; set; }
            public bool UseMultiLineSender { get; set; }
            public string NdiSourceName { get; set; }

            public string NdiSourceUrl { get; set; }

            public string TextFilesBasePath { get; set; }
        }

        /// <summary>
        /// An unknown device or out-of-range studio gives 404; with no stored settings Input is a
        /// blank model so the form renders empty fields.
        /// </summary>
        public async Task<IActionResult> OnGetAsync(string deviceId, int studio)
        {
            if (!await ValidateDeviceSettings(deviceId, studio))
            {
                return NotFound();
            }       

            Studio = studio;
            await SetBreadCrumbInfo(deviceId, studio);

            NdiSettingsModel ndiSettings = await _collaborationServerConfig.GetNdiSettings(deviceId, studio);

            if(ndiSettings != null)
            {
                Input = new InputModel()
                {
                    SenderName = ndiSettings.SenderName,
                    LogoFilePath = ndiSettings.LogoFileName,
                    UseMultiLineSender = ndiSettings.UseMultiLineSender,
                    NdiSourceName = ndiSettings.NdiSourceName,
                    NdiSourceUrl = ndiSettings.NdiSourceUrl,
                    TextFilesBasePath = ndiSettings.SenderTextFilesBasePath
                };
            }
            else
            {
                Input = new InputModel();
            }

            return Page();
        }

        /// <summary>
        /// Reached through the NdiSources handler; it projects each source to just its Name and Url
        /// and takes no device or studio, so the list is the same for every studio page.
        /// </summary>
        public JsonResult OnGetNdiSources()
        {
            var sources = _collaborationServerConfig.GetAvailableNdiSources()
                .Select((NdiSourceInfo s) => new { s.Name, s.Url })
                .ToList();

            return new JsonResult(sources);
        }

        public async Task<IActionResult> OnPostSaveAsync(string deviceId, int studio)
        {
            // InputModel carries no validation attributes, so ModelState here reflects binding
            // failures; either failure re-renders the form with rebuilt breadcrumbs rather than
            // returning 404.
            if (!ModelState.IsValid || !await ValidateDeviceSettings(deviceId, studio))
            {
                await SetBreadCrumbInfo(deviceId, studio); 
                return Page();
            }

            // Decides the logo name and whether the logo file is updated: a new upload uses its
            // file name with the flag set; no upload but a stored name keeps that name with the
            // flag cleared; neither gives an empty name with the flag set and a null file.
            string logoFileName = "";
            bool updateLogoFile = false;

            if (Input.Logo != null)
            {
                logoFileName = Input.Logo.FileName;
                updateLogoFile = true;
            }
            else if (!string.IsNullOrEmpty(Input.LogoFilePath))
            {
                logoFileName = Input.LogoFilePath;
                updateLogoFile = false;
            }
            else
            {
                updateLogoFile = true;
            }

            NdiSettingsModel ndiSettings = new NdiSettingsModel()
            {
                SenderName = Input.SenderName ,
                LogoFileName = logoFileName,
                UseMultiLineSender = Input.UseMultiLineSender,
                NdiSourceName = Input.NdiSourceName,
                NdiSourceUrl = Input.NdiSourceUrl,
                SenderTextFilesBasePath = Input.TextFilesBasePath
            };

            await _collaborationServerConfig.SetNdiSettings(deviceId, studio, ndiSettings, Input.Logo, updateLogoFile);

            StatusMessage = "NDI settings successfully updated.";

            return RedirectToPage();
        }

        /// <summary>
        /// Deletes the studio's settings together with its logo and asks for the NDI sender to be
        /// reset, then redirects with a confirmation that does not depend on any result from the
        /// removal.
        /// </summary>
        public async Task<IActionResult> OnPostResetAsync(string deviceId, int studio)
        {
            if (!await ValidateDeviceSettings(deviceId, studio))
            {
                await SetBreadCrumbInfo(deviceId, studio);
                return Page();
            }

            await _collaborationServerConfig.RemoveNdiSettings(deviceId, studio, removeLogo: true,
                                                         resetNdiSender: true);

            StatusMessage = "NDI settings successfully deleted.";

            return RedirectToPage();
        }

        /// <summary>
        /// Same check as the Teams page: deviceId must be non-empty and studio within
        /// 1..StudioCount of the device type; for example, a StudioCount of 1 allows only studio 1.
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
        /// Builds Configuration &gt; Devices &gt; device name &gt; NDI; the device settings are
        /// fetched again here, and an unknown device leaves the empty default array in place.
        /// </summary>
        private async Task SetBreadCrumbInfo(string deviceId, int studio)
        {
            HybridDeviceSettingsModel deviceConfig = await _collaborationServerConfig.GetHybridDeviceSettings(deviceId);

            if (deviceConfig != null)
            {
                BreadCrumbInfos = new BreadCrumbInfo[]
                {
                    new BreadCrumbInfo(){ DisplayName = "Configuration", Path = "/Configuration" },
                    new BreadCrumbInfo(){ DisplayName = "Devices", Path = "/Configuration/Devices" },
                    new BreadCrumbInfo(){ DisplayName = deviceConfig.DeviceName ?? "", Path = $"/Configuration/Devices/{deviceId}/{studio}" },
                    new BreadCrumbInfo(){ DisplayName = "NDI" },
                };
            }
        }
    }
}
