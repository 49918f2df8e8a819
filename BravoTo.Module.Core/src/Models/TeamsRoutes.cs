/*
 * Holds a single optional call request route string.
 */
namespace BravoTo.Module.Core.Models
{
	public class TeamsRoutes
	{
		public string? CallRequestRoute { get; set; }
	}
}
