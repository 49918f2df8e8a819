/*
 * Success flag with an error code value for a bot update.
 */
namespace BravoTo.Module.Core.Models
{
	public class UpdateMsTeamsBotResult
	{
		public bool Success { get; set; }
		public UpdateMsTeamsBotErrorCode ErrorCode { get; set; }
	}
}
