/*
 * Display name with studio and line counts for one device.
 */
namespace BravoTo.Module.Core.Models
{
	public class HybridDevice
	{
		public string? DisplayName { get; set; }
		public int StudioCount { get; set; }
		public int LineCount { get; set; }
	}
}
