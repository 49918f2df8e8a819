using Microsoft.AspNetCore.SignalR;

namespace WebRtcInvitationModule.Hubs;

/// <summary>
/// Pushes invitation and template changes to the browser UI; clients call nothing on it.
/// </summary>
public class InvitationsHub : Hub<IInvitationsHubClient>
{
}
