/*
 * Device name, account index and studio numbers; the name and studios default to empty, not null.
 */
namespace BravoTo.Module.Core.Models
{
	public class AccountInfo
	{
		public string DeviceName { get; set; } = string.Empty;
		public int AccountIndex { get; set; }
		public IEnumerable<int> Studios { get; set; } = Enumerable.Empty<int>();
	}
}
