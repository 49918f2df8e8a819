/*
 * NDI sender settings for one studio of one hybrid device: sender name, logo, multi-line flag,
 * source name and URL, and a text files path.
 */
namespace BravoTo.Module.Configuration.Models
{
    public class CS_NdiSettings
    {
        public string HybridDeviceId { get; set; }
        public int Studio { get; set; }
        public string SenderName { get; set; }
        public string LogoPath { get; set; }
        public bool UseMultiLineSender { get; set; }
        public string NdiSourceName { get; set; }
        public string NdiSourceUrl { get; set; }
        public string SenderTextFilesBasePath { get; set; }
    }
}
