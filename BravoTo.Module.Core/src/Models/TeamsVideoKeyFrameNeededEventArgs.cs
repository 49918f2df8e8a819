/*
 * Payload naming the account index and device for a key frame request.
 */
namespace BravoTo.Module.Core.Models
{
	public class TeamsVideoKeyFrameNeededEventArgs
	{
		public int AccountIndex { get; set; }
		public string DeviceName { get; set; }
	}
}
