/*
 * Edits the WebRTC settings held by the configuration service, behind the WebRtc feature flag,
 * which makes both GET and POST return 404 when it is off. GET spreads the stored settings over a
 * flat form, including up to three TURN servers in numbered slots and a bitrate cap stored as 0
 * for "none". POST rebuilds the settings from the form, keeping only complete TURN entries in slot
 * order and folding the checkbox plus bitrate back into a single value. The two bitrate constants
 * bound that value on both paths.
 */
using BravoTo.Module.Domain.Enums;
using BravoTo.WebHost.Models;
using BravoTo.WebHost.Models.ApiModels;
using BravoTo.WebHost.Services.Configuator;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.FeatureManagement;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Threading.Tasks;

namespace BravoTo.WebHost.Pages.Configuration.CollaborationTools
{
    [Authorize]
    public class WebRtcModel : PageModel
    {

        private readonly ICollaborationServerConfiguration _collaborationServerConfig;
        private readonly IFeatureManager _featureManager;

        public BreadCrumbInfo[] BreadCrumbInfos = new BreadCrumbInfo[]
        {
            new BreadCrumbInfo(){ DisplayName = "Configuration", Path = "/Configuration" },
            new BreadCrumbInfo(){ DisplayName = "WebRTC"},
        };

        public WebRtcModel(ICollaborationServerConfiguration collaborationServerConfig, IFeatureManager featureManager)
        {
            _collaborationServerConfig = collaborationServerConfig;
            _featureManager = featureManager;
        }

        [TempData]

        public string StatusMessage { get; set; }

        [BindProperty]
        public InputModel Input { get; set; }

        /// <summary>
        /// Limits for the video receive bitrate in kbit/s. Values outside them are replaced by the
        /// minimum rather than rejected as invalid.
        /// </summary>
        public const int MIN_VIDEO_RECEIVE_BITRATE = 300;
        public const int MAX_VIDEO_RECEIVE_BITRATE = 10000;

        public class InputModel
        {

            [Required]
            public string BaseUrl { get; set; }

            public bool UseRtpPortRange { get; set; }

            [Range(0, 65535)]
            public int MinRtpPort { get; set; }

            [Range(0, 65535)]
            public int MaxRtpPort { get; set; }

            public string StunUrl { get; set; }

            public string TurnServer1Url { get; set; }

            public string TurnServer1Username { get; set; }

            public string TurnServer1Password { get; set; }

            public string TurnServer2Url { get; set; }

            public string TurnServer2Username { get; set; }

            public string TurnServer2Password { get; set; }

            public string TurnServer3Url { get; set; }

            public string TurnServer3Username { get; set; }
            public string TurnServer3Password { get; set; }

            /// <summary>
            /// This switch exists only in the form. Storage keeps just the bitrate, with 0 meaning
            /// no cap.
            /// </summary>
            public bool UseMaxVideoReceiveBitrate { get; set; }

            public int MaxVideoReceiveBitrateInKbits { get; set; }

            public WebRtcVideoResolution MaxVideoReceiveResolution { get; set; }
        }

        public async Task<IActionResult> OnGetAsync()
        {
            if (!await _featureManager.IsEnabledAsync(Constants.FeatureFlags.WebRtc))
            {
                return NotFound();
            }

            WebRtcSettingsModel currentSettings = _collaborationServerConfig.GetWebRtcSettings();

            if (currentSettings != null)
            {
                // A stored bitrate above 0 turns the cap checkbox on. For example, 2000 gives true
                // with 2000, and 0 gives false with 0.
                Input = new InputModel()
                {
                    BaseUrl = currentSettings.BaseUrl,
                    UseRtpPortRange = currentSettings.UseRtpPortRange,
                    MinRtpPort = currentSettings.RtpStartPort,
                    MaxRtpPort = currentSettings.RtpEndPort,
                    StunUrl = currentSettings.StunUrl,
                    UseMaxVideoReceiveBitrate = (currentSettings.MaxVideoReceiveBitrateInKibts > 0),
                    MaxVideoReceiveBitrateInKbits = currentSettings.MaxVideoReceiveBitrateInKibts,
                    MaxVideoReceiveResolution = currentSettings.MaxVideoReceiveResolution
                };

                // The stored array may be null or shorter than three. Each slot is filled only if
                // its index exists, and the remaining slots stay null.
                if (currentSettings.TurnServers != null)
                {
                    if (currentSettings.TurnServers.Length > 0)
                    {
                        Input.TurnServer1Url = currentSettings.TurnServers[0].Url;
                        Input.TurnServer1Username = currentSettings.TurnServers[0].Username;
                        Input.TurnServer1Password = currentSettings.TurnServers[0].Password;
                    }
                    if (currentSettings.TurnServers.Length > 1)
                    {
                        Input.TurnServer2Url = currentSettings.TurnServers[1].Url;
                        Input.TurnServer2Username = currentSettings.TurnServers[1].Username;
                        Input.TurnServer2Password = currentSettings.TurnServers[1].Password;
                    }
                    if (currentSettings.TurnServers.Length > 2)
                    {
                        Input.TurnServer3Url = currentSettings.TurnServers[2].Url;
                        Input.TurnServer3Username = currentSettings.TurnServers[2].Username;
                        Input.TurnServer3Password = currentSettings.TurnServers[2].Password;
                    }
                }
            }
            else
            {
                Input = new InputModel();
            }

            // Keeps the displayed value in range whenever the page is shown. With the cap off, or
            // with a stored 15000, the field shows 300, so ticking the checkbox starts from a
            // valid number.
            if (!Input.UseMaxVideoReceiveBitrate || Input.MaxVideoReceiveBitrateInKbits < MIN_VIDEO_RECEIVE_BITRATE || Input.MaxVideoReceiveBitrateInKbits > MAX_VIDEO_RECEIVE_BITRATE)
            {
                Input.MaxVideoReceiveBitrateInKbits = MIN_VIDEO_RECEIVE_BITRATE;
            }

            return Page();
        }


        public async Task<IActionResult> OnPostAsync()
        {
            if (!await _featureManager.IsEnabledAsync(Constants.FeatureFlags.WebRtc))
            {
                return NotFound();
            }

            if (!ModelState.IsValid)
            {
                return Page();
            }

            // Slots are checked in order and incomplete ones are dropped. So a filled slot 3 with
            // empty slots 1 and 2 is saved as the only entry, and it shows in slot 1 on the next
            // GET.
            List<WebRtcTurnServerModel> turnServers = new List<WebRtcTurnServerModel>();

            if (IsValidTurnServer(Input.TurnServer1Url, Input.TurnServer1Username, Input.TurnServer1Password))
            {
                turnServers.Add(new WebRtcTurnServerModel() { Url = Input.TurnServer1Url, Username = Input.TurnServer1Username, Password = Input.TurnServer1Password });
            }
            
            if (IsValidTurnServer(Input.TurnServer2Url, Input.TurnServer2Username, Input.TurnServer2Password))
            {
                turnServers.Add(new WebRtcTurnServerModel() { Url = Input.TurnServer2Url, Username = Input.TurnServer2Username, Password = Input.TurnServer2Password });
            }
            
            if (IsValidTurnServer(Input.TurnServer3Url, Input.TurnServer3Username, Input.TurnServer3Password))
            {
                turnServers.Add(new WebRtcTurnServerModel() { Url = Input.TurnServer3Url, Username = Input.TurnServer3Username, Password = Input.TurnServer3Password });
            }
            
            // Out-of-range values are clamped here instead of being reported as validation errors.
            // For example, 250 or 12000 with the cap on is saved as 300.
            if (Input.UseMaxVideoReceiveBitrate)
            {
                if (Input.MaxVideoReceiveBitrateInKbits < MIN_VIDEO_RECEIVE_BITRATE || Input.MaxVideoReceiveBitrateInKbits > MAX_VIDEO_RECEIVE_BITRATE)
                {
                    Input.MaxVideoReceiveBitrateInKbits = MIN_VIDEO_RECEIVE_BITRATE;
                }
            }

            // With the cap off, the bitrate is saved as 0 whatever the field holds, and GET reads
            // that 0 back as "no cap".
            WebRtcSettingsModel newWebRtcSettings = new WebRtcSettingsModel()
            {
                BaseUrl = Input.BaseUrl,
                UseRtpPortRange = Input.UseRtpPortRange,
                RtpStartPort = Input.MinRtpPort,
                RtpEndPort = Input.MaxRtpPort,
                StunUrl = Input.StunUrl,
                TurnServers = turnServers.ToArray(),
                MaxVideoReceiveBitrateInKibts = Input.UseMaxVideoReceiveBitrate ? Input.MaxVideoReceiveBitrateInKbits : 0,
                MaxVideoReceiveResolution = Input.MaxVideoReceiveResolution
            };

            await _collaborationServerConfig.SetWebRtcSettings(newWebRtcSettings, true);


            StatusMessage = "WebRTC settings successfully updated.";
            return RedirectToPage();
        }
        /// <summary>
        /// A TURN entry counts only when URL, username and password are all non-null and non-empty.
        /// One blank field drops the whole entry.
        /// </summary>
        private bool IsValidTurnServer(string url, string username, string password)
        {
            return (!string.IsNullOrEmpty(url) && !string.IsNullOrEmpty(username) && !string.IsNullOrEmpty(password));
        }
    }
}
