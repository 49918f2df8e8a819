/*
 * Picks the call handler for a session: a session carrying DualChannelAudio settings gets the
 * dual-channel handler, and any other gets the standard handler. Both receive the same constructor
 * arguments.
 */
using BravoTo.Module.Core.Models;
using BravoTo.Module.Core.Ndi;
using BravoTo.Module.Core.Services.VideoLicense;
using Serilog;

namespace BravoTo.Module.Core.CollaborationTools.WebRtc
{
    internal class WebRtcCallHandlerFactory
    {
        public static IWebRtcCallHandler CreateCallHandler(string id, WebRtcSettings settings, WebRtcSessionInfo sessionInfo, WebRtcClientSettingsInfo clientSettings, IVideoLicenseState videoLicenseState, INdiStreamingService ndiService, ILogger logger)
        {
            // Only null or non-null is checked; the content of DualChannelAudio plays no part in
            // the choice.
            if (sessionInfo.DualChannelAudio != null)
            {
                return new WebRtcDualChannelCallhandler(id, settings, sessionInfo, clientSettings, videoLicenseState, ndiService, logger);
            }
            else
            {
                return new WebRtcCallHandler(id, settings, sessionInfo, clientSettings, videoLicenseState, ndiService, logger);
            }
        }
    }
}
