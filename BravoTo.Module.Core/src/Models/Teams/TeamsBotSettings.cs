/*
 * Holds the app ID, tenant ID and app secret for a Teams bot.
 */
namespace BravoTo.Module.Core.Models.Teams;

public class TeamsBotSettings
{
	public string AppId { get; set; }
	public string TenantId { get; set; }
	public string AppSecret { get; set; }
}
