/*
 * Captures receive data rates: overall MCS audio, Teams audio and Teams video totals, with a
 * breakdown per bot registration.
 */
using System;
using System.Collections.Generic;

namespace BravoTo.Module.Core.Models.Teams;

public class TeamsDataRateUpdate
{
	public float McsAudioReceiveRateTotal { get; set; }
	public float TeamsAudioReceiveRateTotal { get; set; }
	public float TeamsVideoReceiveRateTotal { get; set; }

	public List<TeamsDataRateUpdateDevice> BotRegistrationAudioRates { get; set; }
}

/// <summary>
/// Holds the rates for one bot registration, split by stream, where each DataRate pairs an account
/// index with its rate. The totals above are stored separately and are not summed here.
/// </summary>
public class TeamsDataRateUpdateDevice
{
	public Guid RegistrationId { get; set; }
	public string Name { get; set; }
	public List<DataRate> McsAudioReceiveRates { get; set; }
	public List<DataRate> TeamsAudioReceiveRates { get; set; }
	public List<DataRate> TeamsVideoReceiveRates { get; set; }
}

public class DataRate
{
	public int AccountIndex { get; set; }
	public float Rate { get; set; }
}
