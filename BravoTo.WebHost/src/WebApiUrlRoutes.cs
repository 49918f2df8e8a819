namespace BravoTo.WebHost
{
    /// <summary>
    /// Routes of the Web API calls that hybrid devices, Microsoft Teams and the WebRTC invitation tool make.
    /// </summary>
    public static class WebApiUrlRoutes
    {
        public const string microsoftteams_Calling = "/teams/calling/{id}";
        public const string webrtc_invitationschangedbyhybrid = "/api/webrtc/invitationschangedbyhybrid";
        public const string webrtc_invitationschanged = "/api/webrtc/invitationschanged";
        public const string webrtc_createlink = "/api/webrtc/createlink";
        public const string webrtc_sendinvitation = "/api/webrtc/sendinvitation";
        public const string whatsapp_usersearch = "/api/whatsapp/usersearch";
    }
}
