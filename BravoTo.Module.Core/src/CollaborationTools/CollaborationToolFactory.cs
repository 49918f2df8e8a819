/*
 * Builds the collaboration tool for a requested type. Teams and WebRTC tools get the PBX handler,
 * video licensing, client video, NDI streaming and the logger, while WhatsApp gets only the PBX
 * handler and the logger.
 */
using BravoTo.Module.Core.ClientVideo;
using BravoTo.Module.Core.Models;
using BravoTo.Module.Core.Models.Configuration;
using BravoTo.Module.Core.Ndi;
using BravoTo.Module.Core.Pbx;
using BravoTo.Module.Core.Services.VideoLicense;
using Serilog;

namespace BravoTo.Module.Core.CollaborationTools
{
    public abstract class CollaborationToolFactory
    {
        public static ICollaborationTool GetCollaborationTool(CollaborationToolType type, IPbxClientsHandler pbx, IVideoLicenseManager videoLicenseManager,
            IClientVideoProvider clientVideoProvider, INdiStreamingService ndiService, ILogger logger)
        {
            ICollaborationTool collaborationTool = null;

            if (type == CollaborationToolType.TEAMS)
            {
                collaborationTool = new CollaborationToolMsTeams(pbx, videoLicenseManager, clientVideoProvider, ndiService, logger);
            }
            else if (type == CollaborationToolType.WEBRTC)
            {
                collaborationTool = new CollaborationToolWebRtc(pbx, videoLicenseManager, clientVideoProvider, ndiService, logger);
            }
            else if (type == CollaborationToolType.WHATSAPP)
            {
                collaborationTool = new CollaborationToolWhatsApp(pbx, logger);
            }

            // Any type other than TEAMS, WEBRTC or WHATSAPP leaves the variable unset, so callers
            // must handle a null result.
            return collaborationTool;
        }
    }
}
