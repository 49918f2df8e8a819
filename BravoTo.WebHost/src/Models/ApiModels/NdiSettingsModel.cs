namespace BravoTo.WebHost.Models.ApiModels
{
    /// <summary>
    /// The NDI logo must be a 1920x1080 PNG, unlike the 210x50 logo used by the web caller.
    /// </summary>
    public class NdiSettingsModel
    {
        /// <summary>
        /// Name of the source/sender
        /// </summary>
        public string SenderName { get; set; }

        /// <summary>
        /// FileName for logo in static file folder (It has to be a PNG file with 1920x1080 dimensions)
        /// </summary>
        public string LogoFileName { get; set; }

        /// <summary>
        /// Bool to identify if usage of multiple sources/sender is enabled
        /// </summary>
        public bool UseMultiLineSender { get; set; }

        public string NdiSourceName { get; set; }

        public string NdiSourceUrl { get; set; }

        public string SenderTextFilesBasePath { get; set; }
    }
}
