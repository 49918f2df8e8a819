/*
 * Metrics snapshot; GetMetrics returns one with all zeros when nothing is tracked.
 */
namespace BravoTo.Module.Core.Ndi.Receiver
{
	public class NdiVideoReceiverMetrics
	{
		public int Width { get; set; }
		public int Height { get; set; }
		public int BytesReceivedPerSecond { get; set; }
	}
}
