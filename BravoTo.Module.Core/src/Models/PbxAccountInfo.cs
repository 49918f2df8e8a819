/*
 * Identifies one account by index, studio and device name.
 */
namespace BravoTo.Module.Core.Models
{
	public class PbxAccountInfo
	{
		public int AccountIndex { get; set; }
		public int Studio { get; set; }
		public string? DeviceName { get; set; }
	}
}
