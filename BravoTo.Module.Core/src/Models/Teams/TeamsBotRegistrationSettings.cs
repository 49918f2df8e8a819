/*
 * Holds the input for a Teams bot registration: its identity, Teams user mail, bot credentials and
 * device spec.
 */
using System;

namespace BravoTo.Module.Core.Models.Teams;

public class TeamsBotRegistrationSettings
{
	public Guid RegistrationId { get; set; }
	public string Name { get; set; }
	public string TeamsUserMail { get; set; }
	public TeamsBotSettings BotSettings { get; set; }
	public HybridStudioInfo DeviceSpec { get; set; }
}
