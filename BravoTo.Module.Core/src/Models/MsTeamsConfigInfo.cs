/*
 * Teams connection state plus a list of error codes, empty by default.
 */
namespace BravoTo.Module.Core.Models
{
	public class MsTeamsConfigInfo
	{
		public MsTeamsConnectState ConnectState { get; set; }
		public IList<MsTeamsConfigErrorCode> ConfigErrors { get; set; } = new List<MsTeamsConfigErrorCode>();
	}
}
