/*
 * Look and behaviour of the WebRTC client page for one studio of one hybrid device: name, website
 * link, logo, colours and audio options.
 */
namespace BravoTo.Module.Configuration.Models
{
    public class CS_WebRtcClientSettings
    {
        public string Name { get; set; }
        public string WebsiteLink { get; set; }
        public string LogoPath { get; set; }
        public string BackgroundColor { get; set; }
        public string TextColor { get; set; }
        public string HybridDeviceId { get; set; }
        public int Studio { get; set; }
        /// <summary>
        /// Each Show flag pairs with a Default value flag for the same audio option.
        /// </summary>
        public bool ShowNoiseSuppression { get; set; }
        public bool DefaultNoiseSuppressionValue { get; set; }
        public bool ShowAgc { get; set; }
        public bool DefaultAgcValue { get; set; }
        public bool SendLogoOnMissingVideo { get; set; }
    }
}
