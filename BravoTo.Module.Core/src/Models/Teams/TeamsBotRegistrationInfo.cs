/*
 * Reports the status of one Teams bot registration: its identity, connect state and linked device,
 * plus bool arrays flagging registered accounts, current calls and receiving video lines.
 */
using System;

namespace BravoTo.Module.Core.Models.Teams;

public class TeamsBotRegistrationInfo
{
	public Guid RegistrationId { get; set; }
	public string Name { get; set; }
	public string Email { get; set; }
	public TeamsBotRegistrationConnectState ConnectState { get; set; }
	public HybridStudioInfo Device { get; set; }
	public bool[] RegisteredAccounts { get; set; }
	public bool[] CurrentCalls { get; set; }
	public bool[] ReceivingVideoLines { get; set; }
}
