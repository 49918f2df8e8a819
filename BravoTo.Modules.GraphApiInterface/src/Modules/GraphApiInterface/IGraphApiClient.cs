/*
 * Contract for the Graph access client: user and meeting lookups, tenant details and an access
 * self-test. Defaults declared here apply to calls made through the interface, so GetMeetings'
 * maxRecords default of 255 is cut to 64 by GraphApiClient.
 */
using BravoTo.Module.GraphApiInterface.Models;
using BravoTo.Modules.GraphApiInterface.Models;
using Microsoft.Graph;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace BravoTo.Modules.GraphApiInterface
{
    public interface IGraphApiClient
    {
        GraphApiConfig Config { get; }

		Task<List<MsUser>> GetUsers(string searchStr = "", int maxRecords = 255);
		Task<MsUser?> GetUser(string userIdOrMail);
		Task<List<MsOnlineMeeting>> GetMeetings(string userIdOrMail, EventDateFilter dateFilter = EventDateFilter.ALL, string searchStr = "",
			int maxRecords = 255);
		Task<MsOnlineMeeting?> GetMeeting(string userIdOrMail, string eventId);
		Task<MsTenant?> GetTenant(CancellationToken cancellationToken = default);
		Task<GraphApiAccessTestResult?> TestApiAccess(string userIdOrMail);
	}
}
