using BravoTo.Module.Core.Models;

namespace BravoTo.WebHost.Models.ApiModels
{
    /// <summary>
    /// Branding and the checkbox options shown on the web caller page.
    /// </summary>
    public class WebRtcClientSettingsModel
    {
        /// <summary>
        /// Name of the web caller client page
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Website link that is specified in the web caller page (can be empty/null)
        /// </summary>
        public string CustomerWebsiteLink { get; set; }

        /// <summary>
        /// FileName for logo in static file folder (It has to be a PNG file with 210x50 dimensions)
        /// </summary>
        public string LogoFileName { get; set; }

        /// <summary>
        /// Background Color (Hex Value)
        /// </summary>
        public string BackgroundColor { get; set; }

        /// <summary>
        /// Text Color (Hex Value)
        /// </summary>
        public string TextColor { get; set; }

        /// <summary>
        /// Bool to show the noise suppression (noice cancellation) checkbox.
        /// </summary>
        /// <remarks>
        /// This is the Chrome only setting googNoiseSuppression 
        /// and has to be supported by the webbrowser.
        /// 
        /// https://developer.mozilla.org/en-US/docs/Web/API/MediaTrackSupportedConstraints/noiseSuppression
        /// </remarks>
        public bool ShowNoiseSuppression { get; set; }

        /// <summary>
        /// The default value of the noise suppression (noice cancellation) checkbox
        /// </summary>
        public bool DefaultNoiseSuppressionValue { get; set; }

        /// <summary>
        /// Bool to show the Automatic gain (agc) checkbox.
        /// </summary>
        /// <remarks>
        /// This is the Chrome only setting googAutoGainControl 
        /// and has to be supported by the webbrowser.
        /// 
        /// https://developer.mozilla.org/en-US/docs/Web/API/MediaTrackSupportedConstraints/autoGainControl
        /// </remarks>
        public bool ShowAgc { get; set; }

        /// <summary>
        /// The default value of the Automatic gain (agc) checkbox
        /// </summary>
        public bool DefaultAgcValue { get; set; }

        /// <summary>
        /// Send "The customer logo" VideoFeed when no camera is available at the WebRtc client.
        /// </summary>
        public bool SendLogoOnMissingVideo { get; set; }

        /// <summary>
        /// This facade builds a new WebRtcClientSettingsInfo on every get, so changes made to the
        /// returned object do not reach this model.
        /// </summary>
        public WebRtcClientSettingsInfo WebRtcClientSettings
        {
            get
            {
                return new WebRtcClientSettingsInfo()
                {
                    Name = Name,
                    CustomerWebsiteLink = CustomerWebsiteLink,
                    LogoFileName = LogoFileName,
                    BackgroundColor = BackgroundColor,
                    TextColor = TextColor,
                    ShowNoiseSuppression = ShowNoiseSuppression,
                    DefaultNoiseSuppressionValue = DefaultNoiseSuppressionValue,
                    ShowAgc = ShowAgc,
                    DefaultAgcValue = DefaultAgcValue,
                    SendLogoOnMissingVideo = SendLogoOnMissingVideo
                };
            }
            // A null value throws here, because value is dereferenced without a check.
            set
            {
                Name = value.Name;
                CustomerWebsiteLink = value.CustomerWebsiteLink;
                LogoFileName = value.LogoFileName;
                BackgroundColor = value.BackgroundColor;
                TextColor = value.TextColor;
                ShowNoiseSuppression = value.ShowNoiseSuppression;
                DefaultNoiseSuppressionValue = value.DefaultNoiseSuppressionValue;
                ShowAgc = value.ShowAgc;
                DefaultAgcValue = value.DefaultAgcValue;
                SendLogoOnMissingVideo = value.SendLogoOnMissingVideo;
            }
        }
    }
}
