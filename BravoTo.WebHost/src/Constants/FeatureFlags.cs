namespace BravoTo.WebHost.Constants
{
    /// <summary>
    /// Names of the feature switches; each equals its key in the FeatureManagement section of appsettings.json.
    /// </summary>
    public static class FeatureFlags
    {
        public const string MicrosoftTeams = "MicrosoftTeams";
        public const string WebRtc = "WebRtc";
        public const string WhatsApp = "WhatsApp";
        public const string WhatsAppActiveToggle = "WhatsAppActiveToggle";
    }
}
