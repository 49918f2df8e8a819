/*
 * Adds a single Link string to everything inherited from WebRtcSessionInfo.
 */
using BravoTo.Module.Core.Models;

namespace BravoTo.WebHost.Models.ApiModels
{
    public class WebRtcSessionInfoWithLink : WebRtcSessionInfo
    {
        public string Link { get; set; }
    }
}
