using BravoTo.WebHost.Models.ApiModels;

namespace BravoTo.WebHost.Models.ViewModels
{
    /// <summary>
    /// Model of the WebRTC guest page (Views/WebRtc/Index); the flags tell why a link cannot be used.
    /// </summary>
    public class WebRtcViewModel
    {
        public bool LinkNotFound { get; set; }
        public bool NoDatabaseConnection { get; set; }
        public bool LinkAlreadyUsed { get; set; }
        public bool IsOutsideValidity { get; set; }
        public WebRtcClientSettingsModel ClientSettings { get; set; }
        public WebRtcSessionModel SessionInfo { get; set; }
    }
}
