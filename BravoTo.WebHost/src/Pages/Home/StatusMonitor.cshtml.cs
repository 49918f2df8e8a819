/*
 * Builds the status monitor page's data in a single GET handler that fills four public properties
 * for the Razor view: Microsoft Teams connection and certificate details, WebRTC client settings,
 * invitation-tool status, and one address and line-count entry per hybrid device. The Teams and
 * WebRTC sections are each gated by a feature flag. When a flag is off, the section is filled with
 * empty strings and empty sequences instead of being left null. The invitation-tool section
 * follows the WebRTC flag rather than a flag of its own. The device list is built on every
 * request, whatever the flags say. The nested classes carry values only and hold no logic.
 */
using BravoTo.WebHost.Services;
using BravoTo.WebHost.Services.Configuator;
using BravoTo.WebHost.Services.StatusInfo;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.FeatureManagement;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using BravoTo.WebHost.Services.InvitationTool;

namespace BravoTo.WebHost.Pages.Home
{
    /// <summary>
    /// Only authenticated users reach the handler; anonymous requests are turned away by the
    /// authorization middleware before OnGetAsync runs.
    /// </summary>
    [Authorize]
    public class StatusMonitorModel : PageModel
    {
        private readonly Module.Core.App.CollaborationServer _collaborationServer;

        private readonly ICollaborationServerConfiguration _collaborationServerConfiguration;

        private readonly ICollaborationServerHybridDeviceStatusInfo _collaborationServerDeviceStatusInfo;

        private readonly IFeatureManager _featureManager;

        private readonly MsTeamsCertificateValidator _msTeamsCertificateValidator;

        private readonly InvitationToolConnectionStatus _invitationToolStatus;

        public MsTeamsMonitorInfo MsTeamsInfo { get; set; }

        public WebRtcMonitorInfo WebRtcInfo { get; set; }

        public InvitationToolMonitorInfo InvitationToolInfo { get; set; }

        /// <summary>
        /// Starts as an empty list because OnGetAsync appends to it with Add rather than assigning
        /// a new list.
        /// </summary>
        public IList<HybridDeviceMonitorInfo> DeviceInfos { get; set; } = new List<HybridDeviceMonitorInfo>();

        public StatusMonitorModel(Module.Core.App.CollaborationServer collaborationServer, ICollaborationServerConfiguration collaborationServerConfiguration, ICollaborationServerHybridDeviceStatusInfo collaborationServerDeviceStatusInfo, IFeatureManager featureManager, MsTeamsCertificateValidator teamsCertificateValidator, InvitationToolConnectionStatus invitationToolStatus)
        {
            _collaborationServer = collaborationServer;
            _collaborationServerConfiguration = collaborationServerConfiguration;
            _collaborationServerDeviceStatusInfo = collaborationServerDeviceStatusInfo;
            _featureManager = featureManager;
            _msTeamsCertificateValidator = teamsCertificateValidator;
            _invitationToolStatus = invitationToolStatus;
        }

        public async Task OnGetAsync()
        {
            // The flag is looked up by the enum member's name as a string, so renaming that member
            // changes which flag is checked.
            if (await _featureManager.IsEnabledAsync(nameof(Constants.FeatureFlags.MicrosoftTeams)))
            {
                var teamsMonitor = await _collaborationServerConfiguration.GetTeamsMonitor();
                var teamsConnectionSettings = _collaborationServerConfiguration.GetTeamsConnectionSettings();

                // A missing settings object or certificate value is passed on as an empty string.
                // The lines after it read teamsConnectionSettings null-safely, so missing settings
                // leave ServerUrl, MediaFqdn and Certificate null.
                var certificate = _msTeamsCertificateValidator.GetCertificate(teamsConnectionSettings?.Certificate ?? "");

                // The expiry date and the days left both come from this one result and feed
                // CertificateExpiryDate and CertificateLastingTime.
                var certificateExpiryInfo = _msTeamsCertificateValidator.GetExpiryDate(certificate);
                var certificateName = _msTeamsCertificateValidator.GetCertificateName(certificate);

                // MediaFqdnError is true when any one of the six listed config error codes is
                // present; for example, a list holding only ServerUrlNotSpecified gives true.
                // Other codes in Errors leave it false. Bots is a deferred LINQ query sorted by
                // DeviceName and then Studio, so the sort runs when the view enumerates it.
                MsTeamsInfo = new MsTeamsMonitorInfo
                {
                    ServerUrl = teamsConnectionSettings?.ServerUrl,
                    MediaFqdn = teamsConnectionSettings?.MediaFqdn,
                    Certificate = teamsConnectionSettings?.Certificate,
                    Errors = teamsMonitor.ConnectionInfo.ConfigErrors,
                    CertificateExpiryDate = certificateExpiryInfo.ExpiryDate,
                    CertificateLastingTime = certificateExpiryInfo.DaysLeft,
                    CertificateName = certificateName,
                    MediaFqdnError = teamsMonitor.ConnectionInfo.ConfigErrors.Contains(Module.Core.Models.MsTeamsConfigErrorCode.CertificateFileReadFail) ||
                    teamsMonitor.ConnectionInfo.ConfigErrors.Contains(Module.Core.Models.MsTeamsConfigErrorCode.CertificateFileNotSpecified) ||
                    teamsMonitor.ConnectionInfo.ConfigErrors.Contains(Module.Core.Models.MsTeamsConfigErrorCode.MediaFqdnNotSpecified) ||
                    teamsMonitor.ConnectionInfo.ConfigErrors.Contains(Module.Core.Models.MsTeamsConfigErrorCode.ServerUrlNotSpecified) ||
                    teamsMonitor.ConnectionInfo.ConfigErrors.Contains(Module.Core.Models.MsTeamsConfigErrorCode.GatewayServerSettingsNotSpecified) ||
                    teamsMonitor.ConnectionInfo.ConfigErrors.Contains(Module.Core.Models.MsTeamsConfigErrorCode.IncorrectlyConfiguredMicrosoftApiClient),
                    Bots = teamsMonitor.BotRegistrations.OrderBy(b => b.DeviceName).ThenBy(b => b.Studio),
                };
            }
            else
            {
                // With the Teams flag off, CertificateName stays null, MediaFqdnError stays false,
                // CertificateLastingTime stays 0 and CertificateExpiryDate keeps its default
                // DateTime value.
                MsTeamsInfo = new MsTeamsMonitorInfo
                {
                    ServerUrl = string.Empty,
                    MediaFqdn = string.Empty,
                    Certificate = string.Empty,
                    Errors = Enumerable.Empty<Module.Core.Models.MsTeamsConfigErrorCode>(),
                    Bots = Enumerable.Empty<Models.ApiModels.TeamsMonitorBotRegistrationModel>()
                };
            }

            // This flag controls both WebRtcInfo and InvitationToolInfo.
            if (await _featureManager.IsEnabledAsync(nameof(Constants.FeatureFlags.WebRtc)))
            {
                var webRtcSettings = _collaborationServerConfiguration.GetWebRtcSettings();

                var clientSettings = new List<WebRtcMonitorClientSettings>();

                // Each device is asked about studios numbered from 1 up to the StudioCount of its
                // device type. For example, a type with StudioCount 2 leads to awaited calls for
                // studio 1 and then studio 2, one after the other.
                foreach (var deviceSettings in await _collaborationServerConfiguration.GetHybridDeviceSettings())
                {
                    for (int studio = 1; studio <= Module.Core.Constants.HybridConstants.HybridDevices[deviceSettings.DeviceType].StudioCount; studio++)
                    {
                        var studioInfo = await _collaborationServerConfiguration.GetWebRtcClientSettings(deviceSettings.Id, studio);

                        // Studios without WebRTC client settings are skipped, so ClientSettings
                        // lists only studios that have settings.
                        if (studioInfo != null)
                        {
                            clientSettings.Add(new WebRtcMonitorClientSettings
                            {
                                DeviceId = deviceSettings.Id,
                                DeviceName = deviceSettings.DeviceName,
                                Studio = studio,
                                Name = studioInfo.Name,
                                LogoFilePath = studioInfo.LogoFileName
                            });
                        }
                    }
                }

                WebRtcInfo = new WebRtcMonitorInfo
                {
                    ServerUrl = webRtcSettings?.BaseUrl,
                    ClientSettings = clientSettings
                };

                // The three UTC timestamps are converted to the server's local time for display; a
                // null timestamp stays null.
                InvitationToolInfo = new InvitationToolMonitorInfo()
                {
                    IsInUse = _invitationToolStatus.IsInUse,
                    ToolUrl = _invitationToolStatus.ToolUrl,
                    State = _invitationToolStatus.State,
                    LastCall = _invitationToolStatus.LastCallUtc?.ToLocalTime(),
                    LastSuccess = _invitationToolStatus.LastSuccessUtc?.ToLocalTime(),
                    LastError = _invitationToolStatus.LastError,
                    LastReceived = _invitationToolStatus.LastReceivedUtc?.ToLocalTime()
                };
            }
            else
            {
                WebRtcInfo = new WebRtcMonitorInfo
                {
                    ServerUrl = string.Empty,
                    ClientSettings = Enumerable.Empty<WebRtcMonitorClientSettings>()
                };

                // With the flag off, only ToolUrl and State are set, so IsInUse is false and every
                // timestamp and LastError are null.
                InvitationToolInfo = new InvitationToolMonitorInfo()
                {
                    ToolUrl = string.Empty,
                    State = InvitationToolNotificationState.NOT_CONFIGURED
                };
            }

            // The device list is filled on every request. Each device name is resolved to an IP
            // and port through out parameters.
            foreach (var deviceInfo in await _collaborationServerDeviceStatusInfo.GetHybridDeviceInfos())
            {
                _collaborationServer.GetHybridAddress(deviceInfo.DeviceName, out var ip, out var port);

                DeviceInfos.Add(new HybridDeviceMonitorInfo
                {
                    DeviceId = deviceInfo.HybridDeviceId,
                    DeviceName = deviceInfo.DeviceName,
                    DeviceTypeDisplayName = deviceInfo.DeviceInfos.DisplayName,
                    Ip = ip,
                    Port = port,
                    RegisteredLines = deviceInfo.StudioInfos.Sum(s => s.Accounts.Count())
                });
            }
        }

        /// <summary>
        /// The timestamps here hold local time, converted in OnGetAsync from the UTC values of the
        /// status service.
        /// </summary>
        public class InvitationToolMonitorInfo
        {
            public bool IsInUse { get; set; }

            public string ToolUrl { get; set; }

            public InvitationToolNotificationState State { get; set; }

            public System.DateTime? LastCall { get; set; }

            public System.DateTime? LastSuccess { get; set; }

            public string LastError { get; set; }

            public System.DateTime? LastReceived { get; set; }
        }

        /// <summary>
        /// Errors holds every config error code; MediaFqdnError is a summary flag derived from six
        /// of them.
        /// </summary>
        public class MsTeamsMonitorInfo
        {
            public string ServerUrl { get; set; }

            public string MediaFqdn { get; set; }

            public string Certificate { get; set; }

            public string CertificateName { get; set; }

            public bool MediaFqdnError { get; set; }

            /// <summary>
            /// Holds the DaysLeft value from the certificate validator.
            /// </summary>
            public int CertificateLastingTime { get; set; }

            public System.DateTime CertificateExpiryDate { get; set; }

            public IEnumerable<Module.Core.Models.MsTeamsConfigErrorCode> Errors { get; set; }

            public IEnumerable<Models.ApiModels.TeamsMonitorBotRegistrationModel> Bots { get; set; }
        }

        public class WebRtcMonitorInfo
        {
            public string ServerUrl { get; set; }

            public IEnumerable<WebRtcMonitorClientSettings> ClientSettings { get; set; }
        }

        public class HybridDeviceMonitorInfo
        {
            public string DeviceId { get; set; }

            public string DeviceName { get; set; }

            public string DeviceTypeDisplayName { get; set; }

            public string Ip { get; set; }

            public int Port { get; set; }

            public int RegisteredLines { get; set; }
        }

        /// <summary>
        /// One entry per device studio that has WebRTC client settings. Studio is the 1-based
        /// number used when the settings were fetched.
        /// </summary>
        public class WebRtcMonitorClientSettings
        {
            public string DeviceId { get; set; }

            public string DeviceName { get; set; }

            public int Studio { get; set; }

            public string Name { get; set; }

            public string LogoFilePath { get; set; }
        }
    }
}
