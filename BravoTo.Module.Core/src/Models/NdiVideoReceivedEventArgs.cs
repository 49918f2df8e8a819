/*
 * Payload NdiStudioReceiver raises for each forwarded UYVY or UYVA frame.
 */
namespace BravoTo.Module.Core.Models
{
	public class NdiVideoReceivedEventArgs
	{
		public string? DeviceName { get; set; }
		public int Studio { get; set; }
		public VideoBuffer? Video { get; set; }
	}
}
