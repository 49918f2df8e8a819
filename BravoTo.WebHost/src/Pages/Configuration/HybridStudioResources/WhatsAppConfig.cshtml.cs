/*
 * Configures a WhatsApp number, reached through the 360dialog API, for one studio of a hybrid
 * device. GET, Reset and SetActive first check that the device exists and that the studio number
 * lies within its device type's range. GET loads stored settings into Input and CallingInput. Save
 * checks the API key against 360dialog, registers this server for incoming messages, stores the
 * settings, passes the key to a running WhatsApp tool and sends the calling settings. SetActive
 * switches the stored active flag behind a feature flag, and Reset deletes the settings. A number
 * is kept active for one studio at a time, and the post handlers report through StatusMessage,
 * which TempData keeps across the redirect back to GET.
 */
using BravoTo.Module.Common.Models;
using BravoTo.Module.Configuration.Models;
using BravoTo.Module.Core.App;
using BravoTo.Module.Core.Constants;
using BravoTo.Module.Core.Models;
using BravoTo.Module.Core.CollaborationTools.WhatsApp;
using BravoTo.WebHost.Models;
using BravoTo.WebHost.Models.ApiModels;
using BravoTo.WebHost.Services;
using BravoTo.WebHost.Services.Configuator;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.FeatureManagement;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Extensions.Options;
using ILogger = Serilog.ILogger;

namespace BravoTo.WebHost.Pages.Configuration.HybridStudioResources
{
    [Authorize]
    public class WhatsAppConfigModel : PageModel
    {
        private readonly ICollaborationServerConfiguration _collaborationServerConfig;
        private readonly ILogger _logger;
        private readonly WhatsAppApiOptions _waApi;
        /// <summary>
        /// Used only to reach the WhatsApp tool running in this process, if there is one.
        /// </summary>
        private readonly CollaborationServer _collaborationServer;
        /// <summary>
        /// Registers this server with 360dialog as the receiver of the number's incoming messages
        /// and calls.
        /// </summary>
        private readonly WhatsAppWebhookRegistrar _webhookRegistrar;
        /// <summary>
        /// Checked for the "WhatsAppActiveToggle" feature, which gates both showing the activate
        /// control and posting to it.
        /// </summary>
        private readonly IFeatureManager _featureManager;

        /// <summary>
        /// Stays empty when SetBreadCrumbInfo finds no device.
        /// </summary>
        public BreadCrumbInfo[] BreadCrumbInfos { get; set; } = Array.Empty<BreadCrumbInfo>();

        public List<CountryCodes> Countries { get; set; } = new List<CountryCodes>();

        public WhatsAppConfigModel(ICollaborationServerConfiguration collaborationServerConfig, ILogger logger,
            IOptions<WhatsAppApiOptions> whatsAppApi, CollaborationServer collaborationServer,
            WhatsAppWebhookRegistrar webhookRegistrar, IFeatureManager featureManager)
        {
            _collaborationServerConfig = collaborationServerConfig;
            _logger = logger.ForContext("context", LogContext.CollaborationServerConfiguration);
            _waApi = whatsAppApi.Value;
            _collaborationServer = collaborationServer;
            _webhookRegistrar = webhookRegistrar;
            _featureManager = featureManager;
        }

        /// <summary>
        /// Studio and DeviceId echo the route values for the rendered page; they are set on GET and
        /// on Save.
        /// </summary>
        public int Studio { get; set; }

        public string DeviceId { get; set; }

        /// <summary>
        /// The 360dialog hub URL.
        /// </summary>
        public string HubUrl => _waApi.HubUrl;

        [TempData]
        public string StatusMessage { get; set; }

        [BindProperty]
        public InputModel Input { get; set; }

        [BindProperty]
        public CallingInputModel CallingInput { get; set; }

        /// <summary>
        /// True only when GET found stored settings for this studio.
        /// </summary>
        public bool IsConfigured { get; private set; }

        public bool IsActive { get; private set; }

        /// <summary>
        /// Whether the activate / deactivate control is offered.
        /// </summary>
        public bool ShowActiveToggle { get; private set; }

        public async Task<IActionResult> OnGetAsync(string deviceId, int studio)
        {
            // An invalid device or studio yields 404 before any WhatsApp settings are read.
            if (!await ValidateDeviceSettings(deviceId, studio)) return NotFound();

            Countries = CountryService.GetCountries();
            Studio = studio;
            DeviceId = deviceId;
            await SetBreadCrumbInfo(deviceId, studio);
            var waSettings = await _collaborationServerConfig.GetWhatsAppSettings(deviceId, studio, true);
            if (waSettings != null)
            {
                // The form shows the number without its country code: a stored "+447700900123"
                // with code "+44" becomes "7700900123", and Save joins the two back together.
                Input = new InputModel()
                {
                    PhoneNumber = (waSettings.WhatsAppNumber ?? string.Empty).Replace(waSettings.CountryCode ?? string.Empty, string.Empty).Trim(),
                    CountryCode = waSettings.CountryCode ?? string.Empty,
                    CountryName = waSettings.CountryName ?? string.Empty,
                    ApiKey = waSettings.ApiKey ?? string.Empty
                };
                IsConfigured = true;
                IsActive = waSettings.IsActive;
                // Evaluated only for configured studios; otherwise ShowActiveToggle stays false.
                ShowActiveToggle = await _featureManager.IsEnabledAsync("WhatsAppActiveToggle");
                CallingInput = new CallingInputModel()
                {
                    Enabled = waSettings.CallingEnabled,
                    CallPermissionTemplateName = waSettings.CallPermissionTemplateName,
                    CallPermissionTemplateLanguage = waSettings.CallPermissionTemplateLanguage
                };
            }
            else
            {
                // Unconfigured studios get empty models with default values, and IsActive stays
                // false.
                Input = new InputModel();
                CallingInput = new CallingInputModel();
                IsConfigured = false;
            }

            return Page();
        }

        public async Task<IActionResult> OnPostResetAsync(string deviceId, int studio)
        {
            if (!await ValidateDeviceSettings(deviceId, studio)) return NotFound();

            // Settings are removed without looking at the active flag or at other studios.
            await _collaborationServerConfig.RemoveWhatsAppSettings(deviceId, studio);
            _logger.Information("WhatsApp settings are removed for device {Device} studio {Studio}.", deviceId, studio);
            StatusMessage = "WhatsApp settings successfully deleted.";

            // Redirecting with the same route values reloads GET for this studio, which now shows
            // it as unconfigured.
            return RedirectToPage(new { deviceId, studio });
        }

        /// <summary>
        /// Activates or deactivates WhatsApp for this studio. Only offered while
        /// the feature is enabled. Activating first checks that no other studio
        /// is active, then registers this server to receive the number's messages.
        /// </summary>
        public async Task<IActionResult> OnPostSetActiveAsync(string deviceId, int studio, bool active)
        {
            // The flag is checked on the server as well, so a post while the feature is off gets
            // 404 like an unknown studio; device validation runs only when the flag is on.
            if (!await _featureManager.IsEnabledAsync("WhatsAppActiveToggle")
                || !await ValidateDeviceSettings(deviceId, studio))
            {
                return NotFound();
            }
            var settings = await _collaborationServerConfig.GetWhatsAppSettings(deviceId, studio, true);
            // Both activation and deactivation need stored settings, so an unconfigured studio
            // gets 404.
            if (settings == null) return NotFound();

            if (active)
            {
                // Never start incoming handling on two studios at once.
                var activeElsewhere = await _collaborationServerConfig.GetOtherActiveWhatsAppStudioAsync(
                    deviceId, studio, settings.WhatsAppNumber);
                if (activeElsewhere != null)
                {
                    // With another studio active, the message reads, for example, "Error: WhatsApp
                    // number +447700900123 is already active on device Cam-1, studio 2. Deactivate
                    // it there first, then activate it here."
                    StatusMessage = $"Error: {await DescribeActiveElsewhereAsync(settings.WhatsAppNumber, activeElsewhere)}, then activate it here.";
                    return RedirectToPage(new { deviceId, studio });
                }

                // Register this server to receive the number's messages before
                // switching the flag, so a delivery failure leaves the studio as it was.
                var (registered, error) = await _webhookRegistrar.RegisterAsync(settings.ApiKey);
                if (!registered)
                {
                    StatusMessage = $"Error: WhatsApp could not be activated on this server. {error}";
                    return RedirectToPage(new { deviceId, studio });
                }
            }

            // Deactivation reaches this line directly, with no conflict check and no webhook call.
            await _collaborationServerConfig.SetWhatsAppActiveAsync(deviceId, studio, active);
            _logger.Information("WhatsApp number {Phone} is {State} for device {Device} studio {Studio}.",
                settings.WhatsAppNumber, active ? "activated" : "deactivated", deviceId, studio);
            StatusMessage = active
                ? "WhatsApp activated. Incoming messages and calls for this number now come to this studio on this server."
                : "WhatsApp deactivated for this studio. Its saved settings are unchanged.";
            // After activation the running tool gets the stored key and 360dialog gets the stored
            // calling settings again; a calling rejection is only appended to the message, and the
            // studio stays active.
            if (active)
            {
                await PushApiKeyToRunningToolAsync(deviceId, studio, settings.ApiKey);
                var (callingSaved, callingError) = await PushCallingSettingsToDialogAsync(settings, deviceId, studio);
                if (!callingSaved)
                {
                    StatusMessage += $"\nThe calling update was rejected by WhatsApp: {callingError}";
                }
            }

            return RedirectToPage(new { deviceId, studio });
        }

        public async Task<IActionResult> OnPostSaveAsync(string deviceId, int studio)
        {
            // These are set before validation because an invalid form is rendered directly with
            // Page() instead of being redirected.
            Studio = studio;
            DeviceId = deviceId;
            Countries = CountryService.GetCountries();

            if (!ModelState.IsValid)
            {
                await SetBreadCrumbInfo(deviceId, studio);
                return Page();
            }

            var existing = await _collaborationServerConfig.GetWhatsAppSettings(deviceId, studio, true);
            // A deactivated studio cannot be changed, while a studio without settings (existing is
            // null) may be set up.
            if (existing != null && !existing.IsActive)
            {
                StatusMessage = "Error: WhatsApp is deactivated for this studio. Activate it before changing its settings.";
                return RedirectToPage(new { deviceId, studio });
            }

            // The stored number is a plain concatenation, so "+44" and "7700900123" give
            // "+447700900123"; the conflict check below uses this form.
            var fullNumber = Input.CountryCode + Input.PhoneNumber;

            // An existing configuration is not changed while the number is active elsewhere.
            var activeElsewhere = await _collaborationServerConfig.GetOtherActiveWhatsAppStudioAsync(
                deviceId, studio, fullNumber);
            // Only a change to an existing configuration is refused; a new configuration whose
            // number is active elsewhere goes on and is saved inactive.
            if (activeElsewhere != null && existing != null)
            {
                StatusMessage = $"Error: {await DescribeActiveElsewhereAsync(fullNumber, activeElsewhere)}, then save it here.";
                return RedirectToPage(new { deviceId, studio });
            }
            string webhookNotice = null;
            if (!string.IsNullOrEmpty(Input.ApiKey))
            {
                // The key is checked with a GET of health_status before anything is registered or
                // stored; a rejected key re-renders the form with the error and stores nothing.
                if (!await ValidateApiKeyAsync(Input.ApiKey))
                {
                    StatusMessage = "Error: Invalid 360 Dialog API Key.";
                    await SetBreadCrumbInfo(deviceId, studio);
                    return Page();
                }
            }

            // Register this server with 360dialog to receive the number's messages.
            if (!string.IsNullOrEmpty(Input.ApiKey) && activeElsewhere == null)
            {
                var connection = await _collaborationServerConfig.GetWhatsAppConnectionSettings();
                // The public URL and both webhook credentials are all needed; if any one is
                // missing, only the notice is set and 360dialog is not called.
                if (string.IsNullOrWhiteSpace(connection?.PublicServerUrl)
                    || string.IsNullOrEmpty(connection?.WebhookUsername) || string.IsNullOrEmpty(connection?.WebhookPassword))
                {
                    // The server-level connection is not configured yet, so incoming
                    // messages cannot be connected.
                    webhookNotice = "To receive WhatsApp messages and calls, please also complete the WhatsApp settings under Configuration → WhatsApp.";
                }
                else
                {
                    var (registered, registerError) = await _webhookRegistrar.RegisterAsync(Input.ApiKey);
                    if (!registered)
                    {
                        _logger.Debug("Failed to register WhatsApp for device {Device} studio {Studio}. {Error}", deviceId, studio, registerError);
                        webhookNotice = "Incoming WhatsApp messages and calls could not be connected. Please check the Public Server URL under Configuration → WhatsApp.";
                    }
                }
            }

            // IsActive records whether this studio holds the number; a missing CallingInput saves
            // calling as disabled, with no template.
            var whatsAppSettings = new WhatsAppSettingsModel()
            {
                WhatsAppNumber = fullNumber,
                CountryCode = Input.CountryCode,
                CountryName = Input.CountryName,
                ApiKey = Input.ApiKey,
                IsActive = activeElsewhere == null,
                CallingEnabled = CallingInput?.Enabled ?? false,
                CallPermissionTemplateName = CallingInput?.CallPermissionTemplateName,
                CallPermissionTemplateLanguage = CallingInput?.CallPermissionTemplateLanguage
            };
            // Saved before the conflict branch, so an inactive configuration persists and can
            // later be activated through SetActive.
            await _collaborationServerConfig.SetWhatsAppSettings(deviceId, studio, whatsAppSettings);
            if (activeElsewhere != null)
            {
                _logger.Information("WhatsApp number {Phone} is configured but not activated for device {Device} studio {Studio}, because it is already active for device {OtherDevice} studio {OtherStudio}.",
                    fullNumber, deviceId, studio, activeElsewhere.DeviceId, activeElsewhere.Studio);
                StatusMessage = $"WhatsApp settings saved, but not activated. {await DescribeActiveElsewhereAsync(fullNumber, activeElsewhere)}, then activate it here.";
                return RedirectToPage(new { deviceId, studio });
            }
            // Reached only for an active configuration, so the running tool gets only the key of a
            // studio that holds the number.
            await PushApiKeyToRunningToolAsync(deviceId, studio, Input.ApiKey);
            _logger.Information("WhatsApp number {Phone} is configured for device {Device} studio {Studio}.", fullNumber, deviceId, studio);

            // Send the calling settings to 360dialog. A rejection changes nothing
            // locally; saving the settings once more sends them again.
            var (callingSaved, callingError) = await PushCallingSettingsToDialogAsync(whatsAppSettings, deviceId, studio);

            StatusMessage = callingSaved
                ? "WhatsApp settings successfully saved."
                : $"WhatsApp settings saved, but the calling update was rejected by WhatsApp: {callingError}";
            if (webhookNotice != null)
            {
                // The webhook notice, if any, follows the save result on a new line.
                StatusMessage += "\n" + webhookNotice;
            }

            return RedirectToPage(new { deviceId, studio });
        }

        /// <summary>
        /// Sends the studio's calling settings to 360dialog right after saving them.
        /// Returns whether they were accepted, and the error otherwise.
        /// </summary>
        private async Task<(bool Success, string Error)> PushCallingSettingsToDialogAsync(WhatsAppSettingsModel settings, string deviceId, int studio)
        {
            try
            {
                // The body is {"calling":{"status":"ENABLED" or
                // "DISABLED","call_icon_visibility":"DEFAULT","call_hours":"ENABLED"}}; only the
                // status varies, and the template name and language are not sent.
                var body = new
                {
                    calling = new
                    {
                        status = settings.CallingEnabled ? "ENABLED" : "DISABLED",
                        call_icon_visibility = "DEFAULT",
                        call_hours = "ENABLED"
                    }
                };
                var response = await Send360DialogRequestAsync(settings.ApiKey, HttpMethod.Post,
                    _waApi.Url("calling/settings"),
                    new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json"));
                // The body is read before the status check so that a rejection can be logged and
                // returned with it.
                var content = await response.Content.ReadAsStringAsync();
                if (!response.IsSuccessStatusCode)
                {
                    _logger.Warning("WhatsApp rejected the calling settings for device {Device} studio {Studio}. {Status} {Content}", deviceId, studio, response.StatusCode, content);
                    // The error is the numeric status followed by the response body, for example
                    // "400 " followed by the JSON from 360dialog.
                    return (false, $"{(int)response.StatusCode} {content}");
                }

                _logger.Debug("Calling settings sent for device {Device} studio {Studio}. {Status}", deviceId, studio, response.StatusCode);
                return (true, null);
            }
            catch (Exception e)
            {
                // Any exception, such as a network failure, becomes a false result carrying its
                // message, so callers receive a result instead of an exception.
                _logger.Warning(e, "Failed to send calling settings for device {Device} studio {Studio}.", deviceId, studio);
                return (false, e.Message);
            }
        }

        /// <summary>
        /// If this studio is running on this server, updates its connection manager
        /// with the new key, so messages started right away can be answered without
        /// restarting the server.
        /// </summary>
        private async Task PushApiKeyToRunningToolAsync(string deviceId, int studio, string apiKey)
        {
            // Returns quietly when no WhatsApp tool runs in this process.
            if (!_collaborationServer.CollaborationTools.TryGetWhatsApp(out var whatsApp))
            {
                return;
            }

            var device = await _collaborationServerConfig.GetHybridDeviceSettings(deviceId);
            if (device == null)
            {
                return;
            }

            // The tool is keyed by device name and studio, not by device ID, which is why the
            // device is looked up above.
            whatsApp.SetApiKeyForDevice(device.DeviceName, studio, apiKey);
            _logger.Debug("WhatsApp API key for {Device} studio {Studio} pushed to the connection manager.", device.DeviceName, studio);
        }

        /// <summary>
        /// One authenticated request to 360dialog over the shared client, returning
        /// the response without reading its body.
        /// </summary>
        private Task<HttpResponseMessage> Send360DialogRequestAsync(string apiKey, HttpMethod method, string url, HttpContent content = null)
        {
            // The key goes in a header whose name comes from the options; the shared client sends
            // the request, and the caller decides whether to read the body.
            var request = new HttpRequestMessage(method, url) { Content = content };
            request.Headers.Add(_waApi.ApiKeyHeaderName, apiKey);
            return WhatsAppHttpClient.Shared.SendAsync(request);
        }

        private async Task<bool> ValidateApiKeyAsync(string apiKey)
        {
            // Only the status code decides validity, and the body is read just for the warning
            // log; exceptions from the request are not caught here and reach the Save handler.
            var response = await Send360DialogRequestAsync(apiKey, HttpMethod.Get, _waApi.Url("health_status"));
            if (!response.IsSuccessStatusCode)
            {
                var content = await response.Content.ReadAsStringAsync();
                _logger.Warning("WhatsApp key is not valid. {Status} {Content}", response.StatusCode, content);
            }
            return response.IsSuccessStatusCode;
        }

        /// <summary>
        /// States where the given number is already active, and how to change it.
        /// </summary>
        private async Task<string> DescribeActiveElsewhereAsync(string phoneNumber, WhatsAppSettingsModel activeElsewhere)
        {
            var otherDevice = await _collaborationServerConfig.GetHybridDeviceSettings(activeElsewhere.DeviceId);
            // Falls back to the raw device ID when the other device's settings cannot be found.
            var otherDeviceName = otherDevice?.DeviceName ?? activeElsewhere.DeviceId;
            // The sentence ends without a period so that callers can append ", then activate it
            // here." or ", then save it here.".
            return $"WhatsApp number {phoneNumber} is already active on device {otherDeviceName}, studio {activeElsewhere.Studio}. Deactivate it there first";
        }

        private async Task<bool> ValidateDeviceSettings(string deviceId, int studio)
        {
            // Studios are numbered from 1, so an empty deviceId or studio 0 fails at once.
            if (string.IsNullOrEmpty(deviceId) || studio < 1) return false;

            var deviceSettings = await _collaborationServerConfig.GetHybridDeviceSettings(deviceId);

            if (deviceSettings == null) return false;

            // The upper bound comes from the device type's entry in HybridConstants.HybridDevices;
            // with a StudioCount of 2, studio 3 is rejected.
            var studioCount = HybridConstants.HybridDevices[deviceSettings.DeviceType].StudioCount;

            if (studio > studioCount) return false;

            return true;
        }

        private async Task SetBreadCrumbInfo(string deviceId, int studio)
        {
            var deviceSettings = await _collaborationServerConfig.GetHybridDeviceSettings(deviceId);

            // The crumbs are set only when the device exists; the third one links to the device's
            // studio page.
            if (deviceSettings != null)
                BreadCrumbInfos = new[]
                {
                    new BreadCrumbInfo { DisplayName = "Configuration", Path = "/Configuration" },
                    new BreadCrumbInfo { DisplayName = "Devices", Path = "/Configuration/Devices" },
                    new BreadCrumbInfo { DisplayName = deviceSettings.DeviceName, Path = $"/Configuration/Devices/{deviceId}/{studio}" },
                    new BreadCrumbInfo { DisplayName = "WhatsApp" }
                };
        }

        /// <summary>
        /// All four fields are required, so ModelState rejects a Save with any of them empty.
        /// </summary>
        public class InputModel
        {
            [Required(ErrorMessage = "Phone number is required")]
            public string PhoneNumber { get; set; } = string.Empty;

            [Required(ErrorMessage = "Country code is required")]
            public string CountryCode { get; set; } = string.Empty;

            [Required(ErrorMessage = "Country name is required")]
            public string CountryName { get; set; } = string.Empty;

            [Required(ErrorMessage = "API Key is required")]
            public string ApiKey { get; set; } = string.Empty;
        }

        /// <summary>
        /// Has no validation attributes; absent values bind as false and null.
        /// </summary>
        public class CallingInputModel
        {
            /// <summary>
            /// Whether WhatsApp calls may take place with this studio's number.
            /// </summary>
            public bool Enabled { get; set; }

            public string CallPermissionTemplateName { get; set; }

            public string CallPermissionTemplateLanguage { get; set; }
        }
    }
}
