/*
 * Entry projection returned by NdiStudioReceiver.GetReceivers.
 */
namespace BravoTo.Module.Core.Models
{
	public class NdiReceiverInfo
	{
		public string? DeviceName { get; set; }
		public int Studio { get; set; }
		public string? NdiSourceUrl { get; set; }
	}
}
