/*
 * Carries one video buffer tagged with device name, studio and account index.
 */
namespace BravoTo.Module.Core.Models
{
	public class ClientVideoEventArgs
	{
		public string? DeviceName { get; set; }
		public int Studio { get; set; }
		public int AccountIndex { get; set; }
		public VideoBuffer? Video { get; set; }
	}
}
