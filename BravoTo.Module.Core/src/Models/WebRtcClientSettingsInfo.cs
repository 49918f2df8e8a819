/*
 * Appearance and audio-option settings for the browser client, with two helper methods that read
 * them.
 */
namespace BravoTo.Module.Core.Models
{
	public class WebRtcClientSettingsInfo
	{
		public string? Name { get; set; }
		public string? CustomerWebsiteLink { get; set; }
		public string? LogoFileName { get; set; }
		public bool SendLogoOnMissingVideo { get; set; }
		public string? BackgroundColor { get; set; }
		public string? TextColor { get; set; }
		public bool ShowNoiseSuppression { get; set; }
		public bool DefaultNoiseSuppressionValue { get; set; }
		public bool ShowAgc { get; set; }
		public bool DefaultAgcValue { get; set; }

		/// <summary>
		/// Returns the built-in wallpaper file name only when logo sending is on and LogoFileName
		/// is null or empty. Otherwise it returns LogoFileName unchanged, which may be null.
		/// </summary>
		public string GetLogoFileName()
		{
			if (this == null)
			{
				return string.Empty;
			}

			if (SendLogoOnMissingVideo && string.IsNullOrEmpty(LogoFileName))
			{
				return "GARVIDEX_Wallpaper.png";
			}

			return LogoFileName;
		}

		public bool IsSendLogoOnMissingVideo()
		{
			if (this == null)
			{
				return false;
			}

			return SendLogoOnMissingVideo;
		}
	}
}
