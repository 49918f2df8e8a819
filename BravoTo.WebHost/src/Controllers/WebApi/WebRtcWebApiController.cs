/*
 * Exposes the WebRTC Web API actions, all behind the WebRtc feature flag. One POST forwards an
 * invitation change, fire-and-forget, to the configured Invitation Tool's invitations-changed
 * endpoint. A second POST, accepted only from loopback, records a received notification and pushes
 * OnWebRtcInvitationsChanged to the studio's SignalR group. Two further actions build a session
 * link and send an invitation, returning results through WebApiResponseHelper in the encryption
 * format the caller picks. InvitationToolConnectionStatus is the shared state that records call
 * successes, failures and received notifications.
 */
using System.Net.Http;
using BravoTo.Module.Core.App;
using BravoTo.WebHost.Extensions;
using BravoTo.WebHost.Models.ApiModels;
using BravoTo.WebHost.Models;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using BravoTo.WebHost.Services;
using Serilog;
using BravoTo.WebHost.Services.Configuator;
using BravoTo.WebHost.Constants;
using BravoTo.Module.Core.Models;
using System;
using BravoTo.WebHost.Hubs;
using Microsoft.AspNetCore.SignalR;
using Microsoft.FeatureManagement.Mvc;
using BravoTo.WebHost.Services.InvitationTool;

namespace BravoTo.WebHost.Controllers.WebApi
{
    public class WebRtcWebApiController : Controller
    {
        private readonly CollaborationServer _collaborationServer;
        private readonly ICollaborationServerConfiguration _collaborationServerConfig;
        private readonly IHubContext<StudioHub> _studioHubContext;
        private readonly InvitationToolConnectionStatus _invitationToolStatus;
        private readonly ILogger _logger;

        // Used to call the Invitation Tool's change-notification endpoint fire-and-forget.
        private static readonly HttpClient InvitationToolHttpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(3) };

        public WebRtcWebApiController(CollaborationServer collaborationServer, ICollaborationServerConfiguration collaborationServerConfig, IHubContext<StudioHub> studioHubContext, InvitationToolConnectionStatus invitationToolStatus, ILogger logger)
        {
            _collaborationServer = collaborationServer;
            _collaborationServerConfig = collaborationServerConfig;
            _studioHubContext = studioHubContext;
            _invitationToolStatus = invitationToolStatus;
            _logger = logger;
        }

        [HttpPost, Route(WebApiUrlRoutes.webrtc_invitationschangedbyhybrid), FeatureGate(nameof(Constants.FeatureFlags.WebRtc))]
        public IActionResult WebRtcInvitationsChangedByHybrid([FromQuery] string deviceName, [FromQuery] int studio)
        {
            var log = _logger.ForContext("DeviceName", deviceName).ForContext("Studio", studio);

            // This check runs before validation, so any call through the public URL gets 401
            // whatever its parameters.
            if (_collaborationServerConfig.IsBlockApiCall(Request))
            {
                log.Warning("Web API {Route} access from public URL", WebApiUrlRoutes.webrtc_invitationschangedbyhybrid);
                return Unauthorized();
            }

            // Here the studio must be positive, whereas the link and invitation actions below
            // accept studio 0.
            if (string.IsNullOrEmpty(deviceName) || studio <= 0)
            {
                log.Warning("Web API {Route}: Invalid input parameters.", WebApiUrlRoutes.webrtc_invitationschangedbyhybrid);
                return BadRequest();
            }

            var toolUrl = _invitationToolStatus.ToolUrl;
            // With no Tool URL configured, the change is dropped silently but still acknowledged
            // with 200.
            if (string.IsNullOrWhiteSpace(toolUrl))
            {
                return Ok();
            }

            Uri requestUri;
            try
            {
                var baseUri = new Uri(toolUrl.EndsWith("/") ? toolUrl : toolUrl + "/");
                // deviceName is escaped for the query string; studio is an int and needs no
                // escaping.
                requestUri = new Uri(baseUri,
                    "api/internal/invitations-changed?deviceName=" + Uri.EscapeDataString(deviceName) +
                    "&studio=" + studio);
            }
            catch (UriFormatException ex)
            {
                // A malformed ToolUrl is recorded as a failed call, yet the caller still gets 200.
                _invitationToolStatus.ReportCallFailed(toolUrl, "invalid setting WebRtcInvitationManager:ToolUrl: " + ex.Message);
                return Ok();
            }

            // Fire-and-forget.
            _ = System.Threading.Tasks.Task.Run(async () =>
            {
                // The task is never awaited, so every exception must be caught here; outcomes
                // surface only through _invitationToolStatus.
                try
                {
                    using HttpResponseMessage response = await InvitationToolHttpClient.PostAsync(requestUri, null).ConfigureAwait(false);
                    if (response.IsSuccessStatusCode)
                    {
                        _invitationToolStatus.ReportCallSucceeded(toolUrl);
                    }
                    else
                    {
                        // A non-success status is recorded with its numeric code, for example
                        // "HTTP 503".
                        _invitationToolStatus.ReportCallFailed(toolUrl, "HTTP " + (int)response.StatusCode);
                    }
                }
                catch (Exception ex)
                {
                    // Records the innermost exception's message rather than that of a wrapping
                    // exception.
                    _invitationToolStatus.ReportCallFailed(toolUrl, ex.GetBaseException().Message);
                }
            });

            // Returns before the background POST completes, so 200 only means the change was
            // accepted for forwarding.
            return Ok();
        }

        [HttpPost, Route(WebApiUrlRoutes.webrtc_invitationschanged), FeatureGate(nameof(Constants.FeatureFlags.WebRtc))]
        public async System.Threading.Tasks.Task<IActionResult> WebRtcInvitationsChanged([FromQuery] string deviceName, [FromQuery] int studio)
        {
            var log = _logger.ForContext("DeviceName", deviceName).ForContext("Studio", studio);

            // Only accepted from localhost (loopback).
            var remoteIp = HttpContext.Connection.RemoteIpAddress;
            // Unlike the other actions, this one is not gated by IsBlockApiCall; it refuses a
            // missing or non-loopback connection address with 403.
            if (remoteIp == null || !System.Net.IPAddress.IsLoopback(remoteIp))
            {
                log.Warning("Web API {Route}: access from {RemoteIp} refused, local calls only.", WebApiUrlRoutes.webrtc_invitationschanged, remoteIp);
                return StatusCode(StatusCodes.Status403Forbidden);
            }

            if (string.IsNullOrEmpty(deviceName) || studio <= 0)
            {
                log.Warning("Web API {Route}: Invalid input parameters.", WebApiUrlRoutes.webrtc_invitationschanged);
                return BadRequest();
            }

            // Recorded only after both checks pass, so rejected calls never count as received
            // notifications.
            _invitationToolStatus.ReportNotificationReceived();

            // Only clients joined to the group for this device name and studio get the event, and
            // the studio number is sent as its payload.
            var groupName = StudioHub.GetGroupName(deviceName, studio);
            log.Debug("Web API {Route}: notifying group {GroupName}.", WebApiUrlRoutes.webrtc_invitationschanged, groupName);
            await _studioHubContext.Clients.Group(groupName).SendAsync("OnWebRtcInvitationsChanged", studio);
            return Ok();
        }

        [HttpGet, Route(WebApiUrlRoutes.webrtc_createlink), Produces("application/json"), FeatureGate(nameof(Constants.FeatureFlags.WebRtc))]
        public async System.Threading.Tasks.Task<ActionResult<string>> CreateWebRtcLink([FromQuery] string id, [FromQuery] string deviceName, [FromQuery] int studio, [FromQuery] int encVersion)
        {
            var log = _logger.ForContext("DeviceName", deviceName).ForContext("Studio", studio).ForContext("WebRtcLinkId", id);
            if (_collaborationServerConfig.IsBlockApiCall(Request))
            {
                log.Warning("Web API {Route} access from public URL", WebApiUrlRoutes.webrtc_createlink);
                return Unauthorized();
            }

            log.Verbose("Web API {Route}: Id={WebRtcLinkId}.", WebApiUrlRoutes.webrtc_createlink, id);

            // encVersion must be a defined WebApiEncryptionVersion because it is cast later to
            // choose the response format; an undefined value gets a plain 400 with no error body.
            if (string.IsNullOrEmpty(id) || string.IsNullOrEmpty(deviceName) || studio < 0 ||
                !Enum.IsDefined(typeof(WebApiEncryptionVersion), encVersion))
            {
                log.Warning("Web API {Route}: Invalid input parameters.", WebApiUrlRoutes.webrtc_createlink);
                return BadRequest();
            }

            // Answers 400 with a COLLABORATION_TOOL_NOT_AVAILABLE body in the requested encryption
            // format.
            if (!_collaborationServer.CollaborationTools.IsCollaborationToolAvailable(CollaborationToolType.WebRtc))
            {
                log.Warning("Web API {Route}: WebRTC not configured.", WebApiUrlRoutes.webrtc_createlink);
                return WebRtcNotConfiguredResult(encVersion);
            }

            string link = "";
            WebRtcSettingsModel webRtcSettings = _collaborationServerConfig.GetWebRtcSettings();
            string hybridDeviceId = await _collaborationServerConfig.GetHybridDeviceIdFromDeviceName(deviceName);
            // If there are no WebRTC settings or the device name maps to no hybrid device id, the
            // link stays empty and is still returned as a success response.
            if (webRtcSettings != null && !string.IsNullOrEmpty(hybridDeviceId))
            {
                link = _collaborationServerConfig.BuildWebRtcSessionLink(webRtcSettings.BaseUrl, id, hybridDeviceId, studio);
            }
            return WebApiResponseHelper.CreateResponse(link, (WebApiEncryptionVersion)encVersion);
        }

        [HttpPost, Route(WebApiUrlRoutes.webrtc_sendinvitation), Produces("application/json"), FeatureGate(nameof(Constants.FeatureFlags.WebRtc))]
        public async System.Threading.Tasks.Task<ActionResult<string>> SendWebRtcLink([FromQuery] string id, [FromQuery] string deviceName, [FromQuery] int studio, [FromQuery] int encVersion)
        {
            var log = _logger.ForContext("DeviceName", deviceName).ForContext("Studio", studio).ForContext("WebRtcLinkId", id);
            if (_collaborationServerConfig.IsBlockApiCall(Request))
            {
                log.Warning("Web API {Route} access from public URL", WebApiUrlRoutes.webrtc_sendinvitation);
                return Unauthorized();
            }

            log.Verbose("Web API {Route}: Id={WebRtcLinkId}.", WebApiUrlRoutes.webrtc_sendinvitation, id);

            if (string.IsNullOrEmpty(id) || string.IsNullOrEmpty(deviceName) || studio < 0 ||
                !Enum.IsDefined(typeof(WebApiEncryptionVersion), encVersion))
            {
                log.Warning("Web API {Route}: Invalid input parameters.", WebApiUrlRoutes.webrtc_sendinvitation);
                return BadRequest();
            }

            // Used as the availability check for WebRTC in this action, in place of
            // IsCollaborationToolAvailable.
            if (!_collaborationServer.CollaborationTools.TryGetWebRtc(out var webRtc))
            {
                log.Warning("Web API {Route}: WebRTC not configured.", WebApiUrlRoutes.webrtc_sendinvitation);
                return WebRtcNotConfiguredResult(encVersion);
            }

            string hybridDeviceId = await _collaborationServerConfig.GetHybridDeviceIdFromDeviceName(deviceName);
            // An empty id means the device name is not registered, which gets a
            // HYBRID_DEVICE_NOT_REGISTERED error body.
            if (string.IsNullOrEmpty(hybridDeviceId))
            {
                log.Warning("Web API {Route}: Hybrid device is not registered.", WebApiUrlRoutes.webrtc_sendinvitation);
                return HybridDeviceNotRegisteredResult(encVersion);
            }

            var sendResult = await _collaborationServerConfig.SendWebRtcInvitation(id, hybridDeviceId, studio);
            // The result's error message is passed through to the caller under the
            // EMAIL_SEND_ERROR code.
            if (!sendResult.Success)
            {
                log.Warning("Web API {Route}: Error on sending WebRTC invitation. {Message}", WebApiUrlRoutes.webrtc_sendinvitation, sendResult.ErrorMessage);
                return SendInvitationErrorResult(sendResult.ErrorMessage, encVersion);
            }
            // On success the payload is an empty string.
            return WebApiResponseHelper.CreateResponse("", (WebApiEncryptionVersion)encVersion);
        }

        /// <summary>
        /// Each error helper wraps a return code, plus a message only for send errors, in a
        /// response body of the requested encryption version and returns it as 400.
        /// </summary>
        private ActionResult<string> WebRtcNotConfiguredResult(int encVersion)
        {
            var msg = WebApiResponseHelper.CreateErrorResponse(WebApiReturnCode.COLLABORATION_TOOL_NOT_AVAILABLE, "", (WebApiEncryptionVersion)encVersion);
            return BadRequest(msg);
        }

        private ActionResult<string> HybridDeviceNotRegisteredResult(int encVersion)
        {
            var msg = WebApiResponseHelper.CreateErrorResponse(WebApiReturnCode.HYBRID_DEVICE_NOT_REGISTERED, "", (WebApiEncryptionVersion)encVersion);
            return BadRequest(msg);
        }

        private ActionResult<string> SendInvitationErrorResult(string errorMesssage, int encVersion)
        {
            var msg = WebApiResponseHelper.CreateErrorResponse(WebApiReturnCode.EMAIL_SEND_ERROR, errorMesssage, (WebApiEncryptionVersion)encVersion);
            return BadRequest(msg);
        }
    }
}
