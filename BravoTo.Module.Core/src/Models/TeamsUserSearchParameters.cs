/*
 * User search query: text, search mode and record limit.
 */
namespace BravoTo.Module.Core.Models
{
	public class TeamsUserSearchParameters
	{
		public string? SearchString { get; set; }
		public TeamsUserSearchMode SearchMode { get; set; }
		public int MaxRecords { get; set; }
	}
}
