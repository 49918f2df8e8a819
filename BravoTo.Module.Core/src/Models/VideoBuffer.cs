/*
 * Frame description: size, stride, timestamp, an IntPtr to pixel data with its byte size, format
 * and frame rate.
 */
namespace BravoTo.Module.Core.Models
{
	public class VideoBuffer
	{
		public int Width { get; set; }
		public int Height { get; set; }
		public int Stride { get; set; }
		public long TimeStamp { get; set; }
		public IntPtr Data { get; set; }
		public int DataSize { get; set; }
		public VideoFormat Format { get; set; }
		public double Fps { get; set; }
	}
}
