/*
 * NDI settings for one device and studio; NdiStudioReceiver opens no receiver when NdiSourceUrl is
 * empty.
 */
namespace BravoTo.Module.Core.Models
{
	public class NdiConfig
	{
		public string? DeviceName { get; set; }
		public int Studio { get; set; }
		public string? SenderName { get; set; }
		public string? LogoFilePath { get; set; }
		public bool UseMultiLineSender { get; set; }
		public string? NdiSourceName { get; set; }
		public string? NdiSourceUrl { get; set; }
		public string? SenderTextFilesBasePath { get; set; }
	}
}
