/*
 * Lets an authorized user view and edit connection quality thresholds for Teams, WebRtc and
 * WhatsApp, plus a global enable switch. On GET, ToInput turns the stored settings into
 * string-based form input. On save, ParseThresholds and ParsePercent turn the form back into a
 * settings model and record parse failures in ModelState. The model's own Validate errors are then
 * added, and the settings are written through the collaboration server configuration. Reset writes
 * a freshly constructed settings model, and both post handlers redirect back with their outcome in
 * the TempData status message.
 */
using System;
using System.Globalization;
using System.Threading.Tasks;
using BravoTo.WebHost.Models;
using BravoTo.WebHost.Models.ApiModels;
using BravoTo.WebHost.Services.Configuator;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Serilog;

namespace BravoTo.WebHost.Pages.Configuration
{
    [Authorize]
    public class ConnectionQualityModel : PageModel
    {
        private readonly ICollaborationServerConfiguration _collaborationServerConfig;
        private readonly ILogger _logger;

        public BreadCrumbInfo[] BreadCrumbInfos = new BreadCrumbInfo[]
        {
            new() { DisplayName = "Configuration", Path = "/Configuration" },
            new() { DisplayName = "Connection Quality" },
        };

        public ConnectionQualityModel(ICollaborationServerConfiguration collaborationServerConfig, ILogger logger)
        {
            _collaborationServerConfig = collaborationServerConfig;
            _logger = logger;
        }

        /// <summary>
        /// Kept in TempData so the message set before RedirectToPage is still there on the
        /// following GET request.
        /// </summary>
        [TempData]
        public string StatusMessage { get; set; }

        [BindProperty]
        public InputModel Input { get; set; }

        public async Task OnGetAsync()
        {
            var settings = await _collaborationServerConfig.GetConnectionQualitySettings();
            Input = ToInput(settings);
        }

        public async Task<IActionResult> OnPostSaveAsync()
        {
            // The stored settings are loaded first so a tool section missing from the post keeps
            // its configured thresholds.
            var existing = await _collaborationServerConfig.GetConnectionQualitySettings();
            var settings = new ConnectionQualitySettingsModel
            {
                Enabled = Input.Enabled,
                Teams = ParseThresholds("Teams", Input.Teams, existing.Teams),
                WebRtc = ParseThresholds("WebRtc", Input.WebRtc, existing.WebRtc),
                WhatsApp = ParseThresholds("WhatsApp", Input.WhatsApp, existing.WhatsApp),
            };

            // Validate runs only when parsing succeeded, so a field that failed to parse and fell
            // back to 0 does not also raise a rule error.
            if (ModelState.IsValid)
            {
                foreach (var error in settings.Validate())
                {
                    // The key Input.<tool> attaches the message to that tool's section, e.g. key
                    // Input.WebRtc with text starting "WebRTC: ".
                    ModelState.AddModelError($"Input.{error.Tool}", $"{GetToolDisplayName(error.Tool)}: {error.Message}");
                }
            }

            if (!ModelState.IsValid)
                return Page();

            // A failing write does not re-render the form: the exception is logged, its message
            // goes into StatusMessage, and the user is redirected as on success.
            try
            {
                await _collaborationServerConfig.SetConnectionQualitySettings(settings, writeToConfig: true);
                StatusMessage = "Connection quality settings successfully updated.";
            }
            catch (Exception ex)
            {
                _logger.Warning(ex, "Save connection quality settings failed.");
                StatusMessage = "Error: " + ex.Message;
            }

            return RedirectToPage();
        }

        public async Task<IActionResult> OnPostResetAsync()
        {
            // The new model carries whatever defaults its constructor sets; unlike save, no
            // exception is caught here.
            var settings = new ConnectionQualitySettingsModel();
            await _collaborationServerConfig.SetConnectionQualitySettings(settings, writeToConfig: true);
            StatusMessage = "Connection quality settings reset to the defaults.";
            return RedirectToPage();
        }

        public static string GetToolDisplayName(string tool)
        {
            switch (tool)
            {
                case "Teams": return "Microsoft Teams";
                case "WebRtc": return "WebRTC";
                case "WhatsApp": return "WhatsApp";
                default: return tool;
            }
        }

        private ConnectionQualityThresholdsModel ParseThresholds(string tool, ThresholdsInput input, ConnectionQualityThresholdsModel existing)
        {
            // Only the two loss strings decide whether a section was submitted; if just one is
            // null, parsing continues and that one fails as an empty value.
            if (input == null || (input.AcceptableLossPercent == null && input.BadLossPercent == null))
            {
                // The section was not submitted: keep what is configured
                return existing ?? new ConnectionQualityThresholdsModel();
            }

            return new ConnectionQualityThresholdsModel
            {
                AcceptableLossPercent = ParsePercent(tool, "Acceptable", input.AcceptableLossPercent),
                BadLossPercent = ParsePercent(tool, "Bad", input.BadLossPercent),
                JitterLimitMs = input.JitterLimitMs,
                MeasurementIntervalSec = input.MeasurementIntervalSec,
                StreamLostSec = input.StreamLostSec,
            };
        }

        /// <summary>
        /// Accepts a comma or a dot as decimal separator and ignores surrounding spaces, so " 2,5 "
        /// becomes "2.5" and parses as 2.5. On failure it records a model error quoting the raw
        /// value and returns 0, so callers must check ModelState before trusting the result.
        /// </summary>
        private double ParsePercent(string tool, string level, string value)
        {
            var normalized = (value ?? "").Trim().Replace(',', '.');
            if (double.TryParse(normalized, NumberStyles.Float, CultureInfo.InvariantCulture, out var percent))
                return percent;

            ModelState.AddModelError($"Input.{tool}", $"{GetToolDisplayName(tool)}: \"{value}\" is not a valid packet loss limit for '{level}'.");
            return 0;
        }

        private static InputModel ToInput(ConnectionQualitySettingsModel settings)
        {
            return new InputModel
            {
                Enabled = settings.Enabled,
                Teams = ToInput(settings.Teams),
                WebRtc = ToInput(settings.WebRtc),
                WhatsApp = ToInput(settings.WhatsApp),
            };
        }

        /// <summary>
        /// Percentages are formatted with the invariant culture so 2.5 is shown as "2.5", which
        /// ParsePercent reads back unchanged; a null section shows the defaults of a new thresholds
        /// model.
        /// </summary>
        private static ThresholdsInput ToInput(ConnectionQualityThresholdsModel thresholds)
        {
            thresholds = thresholds ?? new ConnectionQualityThresholdsModel();
            return new ThresholdsInput
            {
                AcceptableLossPercent = thresholds.AcceptableLossPercent.ToString(CultureInfo.InvariantCulture),
                BadLossPercent = thresholds.BadLossPercent.ToString(CultureInfo.InvariantCulture),
                JitterLimitMs = thresholds.JitterLimitMs,
                MeasurementIntervalSec = thresholds.MeasurementIntervalSec,
                StreamLostSec = thresholds.StreamLostSec,
            };
        }

        public class InputModel
        {
            public bool Enabled { get; set; }

            public ThresholdsInput Teams { get; set; } = new ThresholdsInput();

            public ThresholdsInput WebRtc { get; set; } = new ThresholdsInput();

            public ThresholdsInput WhatsApp { get; set; } = new ThresholdsInput();
        }

        /// <summary>
        /// Loss limits are strings so free text reaches ParsePercent and is reported there; the
        /// integer limits are copied to the model as bound.
        /// </summary>
        public class ThresholdsInput
        {
            public string AcceptableLossPercent { get; set; }

            public string BadLossPercent { get; set; }

            public int JitterLimitMs { get; set; }

            public int MeasurementIntervalSec { get; set; }

            public int StreamLostSec { get; set; }
        }
    }
}
