/*
 * One raw video frame for a device and account: dimensions, stride, an unmanaged data pointer with
 * its length, and a timestamp.
 */
namespace BravoTo.Module.Core.Models
{
	public class TeamsVideoReceivedEventArgs
	{
		public string DeviceName { get; set; }
		public int AccountIndex { get; set; }
		public int Width { get; set; }
		public int Height { get; set; }
		public int Stride { get; set; }
		public IntPtr Data { get; set; }
		public long DataLength { get; set; }
		public long TimeStamp { get; set; }
	}
}
