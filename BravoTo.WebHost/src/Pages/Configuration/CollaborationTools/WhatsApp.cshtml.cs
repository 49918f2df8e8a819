/*
 * Edits the WhatsApp connection settings behind the WhatsApp feature flag and re-registers the
 * webhook for configured devices when its details change. GET fills the flat form from the stored
 * settings, spreading up to three TURN servers into numbered slots. POST adds its own password and
 * RTP port checks to the attribute rules and keeps only complete TURN entries. It then compares
 * the new public URL and webhook credentials with what is stored, saves, and runs the registrar
 * only if those differ. A registration failure leaves the new settings saved and reports an error
 * through the TempData status message.
 */
using BravoTo.WebHost.Models;
using BravoTo.WebHost.Models.ApiModels;
using BravoTo.WebHost.Services;
using BravoTo.WebHost.Services.Configuator;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.FeatureManagement;
using Serilog;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Threading.Tasks;

namespace BravoTo.WebHost.Pages.Configuration.CollaborationTools
{
    [Authorize]
    public class WhatsAppModel : PageModel
    {
        /// <summary>
        /// Shared by MeetsPasswordRules and the tooltip text, so the rules shown to the user and
        /// the rules enforced change together.
        /// </summary>
        private const int MIN_PASSWORD_LENGTH = 10;
        private const int MIN_DISTINCT_CHARACTERS = 4;

        private readonly ICollaborationServerConfiguration _collaborationServerConfig;
        private readonly IFeatureManager _featureManager;
        private readonly WhatsAppWebhookRegistrar _webhookRegistrar;
        private readonly ILogger _logger;

        public BreadCrumbInfo[] BreadCrumbInfos = new BreadCrumbInfo[]
        {
            new BreadCrumbInfo(){ DisplayName = "Configuration", Path = "/Configuration" },
            new BreadCrumbInfo(){ DisplayName = "WhatsApp"},
        };

        /// <summary>
        /// Built once per instance as an HTML list. With the current constants it states at least
        /// 10 characters with 15 recommended, and at least 4 different characters.
        /// </summary>
        public string WebhookPasswordRulesTooltip { get; } = "<ul>" +
            String.Format("<li>At least {0} characters, {1} recommended</li>", MIN_PASSWORD_LENGTH, MIN_PASSWORD_LENGTH + 5) +
            "<li>A digit</li><li>A lowercase letter</li><li>An uppercase letter</li><li>A special character</li>" +
            String.Format("<li>At least {0} different characters</li>", MIN_DISTINCT_CHARACTERS) +
            "</ul>";

        public WhatsAppModel(ICollaborationServerConfiguration collaborationServerConfig,
            IFeatureManager featureManager, WhatsAppWebhookRegistrar webhookRegistrar, ILogger logger)
        {
            _collaborationServerConfig = collaborationServerConfig;
            _featureManager = featureManager;
            _webhookRegistrar = webhookRegistrar;
            // Every entry from this logger carries a "context" property set to the WhatsApp log
            // context.
            _logger = logger.ForContext("context", Module.Core.Models.LogContext.WhatsApp);
        }

        [TempData]
        public string StatusMessage { get; set; }

        [BindProperty]
        public InputModel Input { get; set; }


        public class InputModel
        {
            [Required]
            public string PublicServerUrl { get; set; }

            [Required]
            public string WebhookUsername { get; set; }

            [Required]
            public string WebhookPassword { get; set; }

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
        }

        public async Task<IActionResult> OnGetAsync()
        {
            if (!await _featureManager.IsEnabledAsync(Constants.FeatureFlags.WhatsApp))
            {
                return NotFound();
            }

            var currentSettings = await _collaborationServerConfig.GetWhatsAppConnectionSettings();

            if (currentSettings != null)
            {
                Input = new InputModel()
                {
                    PublicServerUrl = currentSettings.PublicServerUrl,
                    WebhookUsername = currentSettings.WebhookUsername,
                    WebhookPassword = currentSettings.WebhookPassword,
                    UseRtpPortRange = currentSettings.UseRtpPortRange,
                    MinRtpPort = currentSettings.RtpStartPort,
                    MaxRtpPort = currentSettings.RtpEndPort,
                    StunUrl = currentSettings.StunUrl
                };

                // SetTurnServers handles null or short arrays itself; slots beyond the array
                // length stay null.
                SetTurnServers(currentSettings.TurnServers);
            }
            else
            {
                Input = new InputModel();
            }

            return Page();
        }


        public async Task<IActionResult> OnPostAsync()
        {
            if (!await _featureManager.IsEnabledAsync(Constants.FeatureFlags.WhatsApp))
            {
                return NotFound();
            }

            // An empty password is left to the Required attribute. Only a non-empty password is
            // checked against the rules here, so the user never gets two messages for one blank
            // field.
            if (!string.IsNullOrEmpty(Input.WebhookPassword) && !MeetsPasswordRules(Input.WebhookPassword))
            {
                ModelState.AddModelError("Input.WebhookPassword", "The password does not meet the password rules.");
            }
            // The order check applies only when the range is enabled; with it off, both ports are
            // saved as entered. For example, 20000 and 10000 fail only if UseRtpPortRange is on.
            if (Input.UseRtpPortRange && Input.MinRtpPort > Input.MaxRtpPort)
            {
                ModelState.AddModelError("Input.MaxRtpPort", "The max RTP port must not be lower than the min RTP port.");
            }

            // Runs after the two manual checks, so their errors and the attribute errors are
            // reported together on one re-render.
            if (!ModelState.IsValid)
            {
                return Page();
            }

            List<WebRtcTurnServerModel> turnServers = new List<WebRtcTurnServerModel>();
            AddTurnServer(turnServers, Input.TurnServer1Url, Input.TurnServer1Username, Input.TurnServer1Password);
            AddTurnServer(turnServers, Input.TurnServer2Url, Input.TurnServer2Username, Input.TurnServer2Password);
            AddTurnServer(turnServers, Input.TurnServer3Url, Input.TurnServer3Username, Input.TurnServer3Password);

            // PublicServerUrl is non-null here because Required has passed. Trimming keeps stray
            // spaces from counting as a change in the comparison below.
            string publicServerUrl = Input.PublicServerUrl.Trim();
            // Read before saving, because after SetWhatsAppConnectionSettings the stored values
            // would equal the new ones and no change would be seen.
            var currentSettings = await _collaborationServerConfig.GetWhatsAppConnectionSettings();
            // Null on either side compares as an empty string. With no stored settings at all, any
            // non-empty URL or credential counts as a change.
            bool webhookChanged = publicServerUrl != (currentSettings?.PublicServerUrl ?? "") ||
                (Input.WebhookUsername ?? "") != (currentSettings?.WebhookUsername ?? "") ||
                (Input.WebhookPassword ?? "") != (currentSettings?.WebhookPassword ?? "");

            WhatsAppConnectionSettingsModel newWhatsAppSettings = new WhatsAppConnectionSettingsModel()
            {
                PublicServerUrl = publicServerUrl,
                WebhookUsername = Input.WebhookUsername ?? "",
                WebhookPassword = Input.WebhookPassword ?? "",
                StunUrl = Input.StunUrl,
                TurnServers = turnServers.ToArray(),
                UseRtpPortRange = Input.UseRtpPortRange,
                RtpStartPort = Input.MinRtpPort,
                RtpEndPort = Input.MaxRtpPort
            };

            // Saved before registration, so a registration failure does not undo the new settings.
            await _collaborationServerConfig.SetWhatsAppConnectionSettings(newWhatsAppSettings);

            if (webhookChanged)
            {
                try
                {
                    await _webhookRegistrar.RegisterAllConfiguredDevicesAsync();
                }
                catch (System.Exception e)
                {
                    // The exception is logged, and the user is redirected with an error text in
                    // place of the success message.
                    _logger.Warning(e, "Failed to register with 360dialog due to a webhook issue.");
                    StatusMessage = "Error: WhatsApp settings saved, but the webhook could not be registered with 360dialog. " +
                        "Save the WhatsApp configuration of each studio again.";
                    return RedirectToPage();
                }
            }

            StatusMessage = "WhatsApp settings successfully updated.";
            return RedirectToPage();
        }


        /// <summary>
        /// All six conditions must hold, checked in order with short-circuiting. "Special" means
        /// any character that is neither a letter nor a digit, a space included. For example,
        /// "Abcdefgh1!" has 10 characters, a digit, lower and upper case letters, "!" and 10
        /// distinct characters, so it passes. "abcdefgh1!" fails because it has no uppercase
        /// letter.
        /// </summary>
        private static bool MeetsPasswordRules(string password)
        {
            return password.Length >= MIN_PASSWORD_LENGTH
                && password.Any(char.IsDigit)
                && password.Any(char.IsLower)
                && password.Any(char.IsUpper)
                && password.Any(c => !char.IsLetterOrDigit(c))
                && password.Distinct().Count() >= MIN_DISTINCT_CHARACTERS;
        }


        /// <summary>
        /// Copies up to three entries into the numbered slots. Entries past the third are not
        /// shown.
        /// </summary>
        private void SetTurnServers(WebRtcTurnServerModel[] turnServers)
        {
            if (turnServers == null)
            {
                return;
            }

            if (turnServers.Length > 0)
            {
                Input.TurnServer1Url = turnServers[0].Url;
                Input.TurnServer1Username = turnServers[0].Username;
                Input.TurnServer1Password = turnServers[0].Password;
            }
            if (turnServers.Length > 1)
            {
                Input.TurnServer2Url = turnServers[1].Url;
                Input.TurnServer2Username = turnServers[1].Username;
                Input.TurnServer2Password = turnServers[1].Password;
            }
            if (turnServers.Length > 2)
            {
                Input.TurnServer3Url = turnServers[2].Url;
                Input.TurnServer3Username = turnServers[2].Username;
                Input.TurnServer3Password = turnServers[2].Password;
            }
        }


        /// <summary>
        /// Uses the same completeness rule as the WebRTC page: an entry is added only when URL,
        /// username and password are all non-empty.
        /// </summary>
        private static void AddTurnServer(List<WebRtcTurnServerModel> turnServers, string url, string username, string password)
        {
            if (!string.IsNullOrEmpty(url) && !string.IsNullOrEmpty(username) && !string.IsNullOrEmpty(password))
            {
                turnServers.Add(new WebRtcTurnServerModel() { Url = url, Username = username, Password = password });
            }
        }
    }
}
