/*
 * Backs the signed-in dashboard with one full-page handler and two partial-view handlers. OnGet
 * visits every hybrid device and each of its studios, reads the email sender configuration, and
 * builds up to three expiry warnings plus the single earliest expiry date.
 * OnGetCallStatsDialogPartial finds one active call by device name and account index to fill a
 * dialog. OnGetHybridDeviceInfoPartial finds one device by id and combines its address, license,
 * Teams bot, WebRTC, NDI and email sender data, keyed per studio. All handlers read the shared
 * configuration and status services, and none of them changes those services.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using BravoTo.Module.Core.Models;
using BravoTo.WebHost.Models;
using BravoTo.WebHost.Models.ApiModels;
using BravoTo.WebHost.Models.ViewModels;
using BravoTo.WebHost.Services.Configuator;
using BravoTo.WebHost.Services.StatusInfo;
using BravoTo.Module.Core.App;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.AspNetCore.Mvc.ViewFeatures;

namespace BravoTo.WebHost.Pages
{
    [Authorize]
    public class IndexModel : PageModel
    {
        #region Fields

        private readonly ICollaborationServerConfiguration _collaborationServerConfig;
        private readonly CollaborationServer _collaborationServer;
        private readonly ICollaborationServerHybridDeviceStatusInfo _collaborationServerHybridDeviceStatusInfo;

        /// <summary>
        /// Holds the earliest expiry among all studios of all devices, including ones more than 30
        /// days away, and stays null when no studio has an expiry date.
        /// </summary>
        public DateTime? EmailSenderExpirationDate { get; set; }
        /// <summary>
        /// Remains null until OnGet finishes, so the page can use it only after a GET has run.
        /// </summary>
        public List<DeviceExpirationNotification> ExpirationNotifications { get; set; }

        #endregion

        #region Constructors

        public IndexModel(ICollaborationServerConfiguration collaborationServerConfig, CollaborationServer collaborationServer, ICollaborationServerHybridDeviceStatusInfo collaborationServerHybridDeviceStatusInfo)
        {
            _collaborationServerConfig = collaborationServerConfig;
            _collaborationServer = collaborationServer;
            _collaborationServerHybridDeviceStatusInfo = collaborationServerHybridDeviceStatusInfo;
        }

        #endregion

        /// <summary>
        /// The configuration lookups are awaited one at a time, so load time grows with the total
        /// number of studios across all devices.
        /// </summary>
        public async Task OnGet()
        {
            var deviceInfos = await _collaborationServerHybridDeviceStatusInfo.GetHybridDeviceInfos();

            // Collect upcoming client-secret expirations from all hybrid devices
            var today = DateTime.UtcNow;
            var allExpirations = new List<DeviceExpirationNotification>();

            foreach (var device in deviceInfos)
            {
                // Studios are numbered from 1 up to and including StudioCount, and a device with a
                // count of zero or less adds nothing.
                for (var studio = 1; studio <= device.DeviceInfos.StudioCount; studio++)
                {
                    var emailSenderConfig = await _collaborationServerConfig.GetEmailSenderConfig(device.HybridDeviceId, studio);
                    if (emailSenderConfig != null)
                    {
                        if (emailSenderConfig.ExpirationDate.HasValue)
                        {
                            var expDate = emailSenderConfig.ExpirationDate.Value;
                            // Both sides drop their time of day, so whole calendar days are
                            // counted. An expiry three calendar days after the current UTC date
                            // gives 3, the same day gives 0, and a past date gives a negative
                            // number.
                            var daysLeft = (expDate.Date - today.Date).Days;

                            // Only collect notifications for secrets expiring within 30 days or already expired
                            if (daysLeft <= 30)
                            {
                                const string iconClass = "bi-exclamation-triangle-fill text-warning";

                                string message;
                                // Zero falls in the expired branch, so a secret that expires today
                                // is reported as already expired.
                                if (daysLeft <= 0)
                                {
                                    message = $"Email sender client secret expired on {expDate:dd-MM-yyyy}.";
                                }
                                else if (daysLeft == 1)
                                {
                                    message = $"Email sender client secret expires in {daysLeft} day on {expDate:dd-MM-yyyy}.";
                                }
                                else
                                {
                                    message = $"Email sender client secret expires in {daysLeft} days on {expDate:dd-MM-yyyy}.";
                                }

                                // Expired and soon-to-expire secrets get the same "warning" level
                                // and icon, and only the message text tells them apart.
                                allExpirations.Add(new DeviceExpirationNotification
                                {
                                    DeviceId = device.HybridDeviceId,
                                    DeviceName = device.DeviceName,
                                    Studio = studio,
                                    ExpirationDate = expDate,
                                    DaysLeft = daysLeft,
                                    NotificationLevel = "warning",
                                    IconClass = iconClass,
                                    Message = message
                                });
                            }

                            // This runs outside the 30-day check, so a far-off expiry can still
                            // become the earliest date even when no notification is created for
                            // it.
                            if (!EmailSenderExpirationDate.HasValue || expDate < EmailSenderExpirationDate.Value)
                            {
                                EmailSenderExpirationDate = expDate;
                            }
                        }
                    }
                }
            }

            // Order by expiry date ascending and take the first 3
            ExpirationNotifications = allExpirations
                .OrderBy(n => n.ExpirationDate)
                .Take(3)
                .ToList();
        }

        /// <summary>
        /// If no current call on the device has the given account index, the dialog gets only the
        /// device name and index, and the call fields keep their defaults.
        /// </summary>
        public PartialViewResult OnGetCallStatsDialogPartial(string deviceName, int accountIndex)
        {
            var viewModel = new CallStatsDialogViewModel
            {
                DeviceName = deviceName,
                AccountIndex = accountIndex
            };

            // FirstOrDefault returns only the first match, so if two calls share an account index,
            // the later ones are ignored.
            var callInfo = _collaborationServer.CollaborationTools.GetCalls(deviceName).FirstOrDefault(c => c.AccountIndex == accountIndex);
            if (callInfo != null)
            {
                viewModel.Studio = callInfo.Studio;
                viewModel.Tool = callInfo.Tool;
                viewModel.TargetName = callInfo.DisplayName;
                viewModel.AudioCodec = callInfo.AudioCodec;
                viewModel.VideoCodec = callInfo.VideoCodec;
            }
            
            // The new dictionary is built from the page's ViewData, so entries already set on the
            // page go to the partial along with the typed model.
            return new PartialViewResult
            {
                ViewName = "_CallStatsDialog",
                ViewData = new ViewDataDictionary<CallStatsDialogViewModel>(ViewData, viewModel)
            };
        }

        /// <summary>
        /// Loads the whole device list and then picks one entry, so an unknown id still renders the
        /// partial, just with an empty view model.
        /// </summary>
        public async Task<PartialViewResult> OnGetHybridDeviceInfoPartial(string hybridDeviceId)
        {
            // Get the device info
            var deviceInfos = await _collaborationServerHybridDeviceStatusInfo.GetHybridDeviceInfos();
            var device = deviceInfos.FirstOrDefault(d => d.HybridDeviceId == hybridDeviceId);


            var viewModel = new HybridDeviceInfoViewModel();
            if (device != null)
            {
                // The address comes back through out parameters that are keyed by device name
                // rather than by the id used to find the device.
                _collaborationServer.GetHybridAddress(device.DeviceName, out var ip, out var port);

                viewModel.Ip = ip;
                viewModel.Port = port;
                viewModel.LicenseInfo = _collaborationServer.GetLicenseInfo(device.DeviceName);
                // A null StudioInfos or Accounts collection counts as empty, so a missing list
                // gives false instead of throwing.
                viewModel.HasWebRTCInvitationTool = (device.StudioInfos ?? Enumerable.Empty<HybridDeviceStudioInfo>())
                    .SelectMany(s => s.Accounts ?? Enumerable.Empty<HybridDeviceAccountInfo>())
                    .Any(a => a.HasWebRTCInvitationTool);
                viewModel.DeviceInfo = device;
                viewModel.CollaborationToolsInfo = new Dictionary<int, HybridStudioCollaborationToolsInfo>();

                // Get all bot registrations and filter by device name
                var teamsMonitor = await _collaborationServerConfig.GetTeamsMonitor();
                // Where runs lazily, so each studio's FirstOrDefault below scans the Teams
                // monitor's registration list again.
                var botRegistrations = teamsMonitor.BotRegistrations.Where(b => b.DeviceName == device.DeviceName);

                // Get config for all studios
                for (var studio = 1; studio <= device.DeviceInfos.StudioCount; studio++)
                {
                    // A studio with no matching bot, WebRTC, NDI or email data still gets an entry
                    // with all tool fields left unset.
                    var studioConfig = new HybridStudioCollaborationToolsInfo();

                    // Filter by studio
                    var botRegistration = botRegistrations.FirstOrDefault(s => s.Studio == studio);
                    if (botRegistration != null)
                    {
                        studioConfig.MsTeams = new HybridStudioCollaborationToolMsTeamsInfo
                        {
                            BotName = botRegistration.Name,
                            IsValid = botRegistration.IsValid,
                            ErrorMessage = botRegistration.ErrorMessage
                        };
                    }

                    var webRtcClientSettings = await _collaborationServerConfig.GetWebRtcClientSettings(device.HybridDeviceId, studio);
                    if (webRtcClientSettings != null)
                    {
                        studioConfig.WebRtc = new HybridStudioCollaborationToolWebRtcInfo
                        {
                            StudioName = webRtcClientSettings.Name
                        };
                    }

                    var ndiSettings = await _collaborationServerConfig.GetNdiSettings(device.HybridDeviceId, studio);
                    if (ndiSettings != null)
                    {
                        studioConfig.Ndi = new HybridStudioNdiExtensionInfo
                        {
                            SenderName = ndiSettings.SenderName,
                            UseMultiLineSender = ndiSettings.UseMultiLineSender,
                            NdiSourceUrl = ndiSettings.NdiSourceUrl
                        };
                    }

                    var emailSenderConfig = await _collaborationServerConfig.GetEmailSenderConfig(device.HybridDeviceId, studio);
                    if (emailSenderConfig != null)
                    {
                        if (emailSenderConfig.ExpirationDate.HasValue)
                        {
                            // Keeps the earliest expiry across this device's studios only, the
                            // same rule OnGet applies across all devices.
                            if (!viewModel.EmailSenderExpirationDate.HasValue || emailSenderConfig.ExpirationDate.Value < viewModel.EmailSenderExpirationDate.Value)
                            {
                                viewModel.EmailSenderExpirationDate = emailSenderConfig.ExpirationDate.Value;
                            }
                        }
                    }

                    // Each studio number is added once in this loop, so Add never meets a
                    // duplicate key here.
                    viewModel.CollaborationToolsInfo.Add(studio, studioConfig);
                }
            }
            
            return new PartialViewResult
            {
                ViewName = "_HybridDeviceInfo",
                ViewData = new ViewDataDictionary<HybridDeviceInfoViewModel>(ViewData, viewModel)
            };
        }

        /// <summary>
        /// Holds one row of the dashboard's expiry warnings for a single device studio. The message
        /// and icon are ready to display as they are.
        /// </summary>
        public class DeviceExpirationNotification
        {
            public string DeviceId { get; set; }
            public string DeviceName { get; set; }
            public int Studio { get; set; }
            public DateTime ExpirationDate { get; set; }
            public int DaysLeft { get; set; }
            public string NotificationLevel { get; set; }
            public string IconClass { get; set; }
            public string Message { get; set; }
        }
    }
}
