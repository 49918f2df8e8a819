/*
 * Two long counters for received audio and video data.
 */
namespace BravoTo.Module.Core.Models
{
	public class DataRateInfo
	{
		public long AudioRx { get; set; }
		public long VideoRx { get; set; }
	}
}
