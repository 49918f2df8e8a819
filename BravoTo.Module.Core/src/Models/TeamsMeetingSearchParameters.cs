/*
 * Meeting search query: text, date filter value and record limit.
 */
namespace BravoTo.Module.Core.Models
{
	public class TeamsMeetingSearchParameters
	{
		public string? SearchString { get; set; }
		public TeamsMeetingSearchDateFilter DateFilter { get; set; }
		public int MaxRecords { get; set; }
	}
}
