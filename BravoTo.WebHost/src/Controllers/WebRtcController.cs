/*
 * Serves the guest page and calendar file of a WebRTC link. Both actions decrypt the id into a
 * link id, hybrid device id and studio, then look up the session for that device and studio. Index
 * fills view-model flags for a missing link, a missing database connection, an out-of-window visit
 * or a link already in use. Ics answers 404 on any failure and otherwise returns the invitation as
 * a calendar file.
 */
using BravoTo.Module.Core.App;
using BravoTo.WebHost.Models.ViewModels;
using BravoTo.WebHost.Models.ApiModels;
using BravoTo.WebHost.Services;
using BravoTo.WebHost.Services.Configuator;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace BravoTo.WebHost.Controllers
{
    /// <summary>
    /// The guest page of a WebRTC link (/webrtc?id=) and its calendar file (/webrtc/ics?id=); the id is
    /// the encrypted link id that BuildWebRtcSessionLink puts into the invitation.
    /// </summary>
    [AllowAnonymous]
    public class WebRtcController : Controller
    {
        private readonly CollaborationServer _collaborationServer;
        private readonly ICollaborationServerConfiguration _configuration;
        private readonly WebRtcConnectionManager _connectionManager;
        private readonly IWebRtcLinkEncryptionService _linkEncryptionService;

        public WebRtcController(CollaborationServer collaborationServer, ICollaborationServerConfiguration configuration,
            WebRtcConnectionManager connectionManager, IWebRtcLinkEncryptionService linkEncryptionService)
        {
            _collaborationServer = collaborationServer;
            _configuration = configuration;
            _connectionManager = connectionManager;
            _linkEncryptionService = linkEncryptionService;
        }

        public async Task<IActionResult> Index(string id)
        {
            // Default client settings give the view something to render even when the link cannot
            // be read.
            var viewModel = new WebRtcViewModel { ClientSettings = new WebRtcClientSettingsModel() };
            // A null id is passed as an empty string. Any id that does not decrypt is reported as
            // LinkNotFound.
            if (!_linkEncryptionService.TryDecryptLinkId(id ?? "", out string linkId, out string hybridDeviceId, out int studio))
            {
                viewModel.LinkNotFound = true;
                return View(viewModel);
            }

            // A null result keeps the default settings created above.
            viewModel.ClientSettings = await _configuration.GetWebRtcClientSettings(hybridDeviceId, studio) ?? viewModel.ClientSettings;

            var session = await _configuration.GetWebRtcSessionInfo(linkId, hybridDeviceId, studio);
            if (session == null)
            {
                // A missing session is ambiguous, so the database check decides which single flag
                // is set. A failed connection sets NoDatabaseConnection; a working one means the
                // link really does not exist.
                var dbCheck = await _configuration.CheckHybridDatabaseConnection(hybridDeviceId, studio);
                viewModel.NoDatabaseConnection = !dbCheck.Success;
                viewModel.LinkNotFound = dbCheck.Success;
                return View(viewModel);
            }

            // The link is rebuilt from the configured base URL, not from the request's host.
            session.Link = _configuration.BuildWebRtcSessionLink(_configuration.GetWebRtcSettings().BaseUrl, linkId, hybridDeviceId, studio);
            viewModel.SessionInfo = session;

            var now = DateTime.UtcNow;
            // A missing bound leaves that side open, and both bounds count as inside. With
            // StartUtc 10:00, a visit at 09:59 is outside and one at exactly 10:00 is inside.
            viewModel.IsOutsideValidity = (session.StartUtc.HasValue && now < session.StartUtc.Value)
                || (session.ExpirationUtc.HasValue && now > session.ExpirationUtc.Value);

            // Reuse only matters when multiple connections are not allowed. The active-call check
            // runs only when no connection holds the link. If TryGetWebRtc fails, only the
            // connection check counts.
            viewModel.LinkAlreadyUsed = !session.AllowMultipleConnections
                && (_connectionManager.AnyConnectionWithlink(linkId)
                    || (_collaborationServer.CollaborationTools.TryGetWebRtc(out var webRtc) && webRtc.IsAnyCallActive(linkId)));

            return View(viewModel);
        }

        public async Task<IActionResult> Ics(string id)
        {
            // An undecryptable id and a missing session both give 404, with no hint which one
            // failed.
            if (!_linkEncryptionService.TryDecryptLinkId(id ?? "", out string linkId, out string hybridDeviceId, out int studio))
                return NotFound();

            var session = await _configuration.GetWebRtcSessionInfo(linkId, hybridDeviceId, studio);
            if (session == null)
                return NotFound();

            var ics = InvitationManagerEmailBuilder.BuildIcsBytes(new InvitationManagerEmailBuilder.InvitationData
            {
                Id = linkId,
                Name = session.FullName,
                Label = session.Label,
                Description = session.Description,
                Link = _configuration.BuildWebRtcSessionLink(_configuration.GetWebRtcSettings().BaseUrl, linkId, hybridDeviceId, studio),
                DeviceName = session.DeviceName,
                StartUtc = session.StartUtc,
                ExpirationUtc = session.ExpirationUtc
            });
            // Every invitation is downloaded under the same file name.
            return File(ics, "text/calendar", "invitation.ics");
        }
    }
}
