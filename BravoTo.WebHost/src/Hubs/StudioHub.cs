using Microsoft.AspNetCore.SignalR;

namespace BravoTo.WebHost.Hubs
{
    /// <summary>
    /// Hub of the studio clients: a client joins the group of its device and studio and then receives
    /// OnWebRtcInvitationsChanged, OnNewWhatsAppMessage, OnWhatsAppCall and OnWhatsAppOutboundAnswered.
    /// </summary>
    public class StudioHub : Hub
    {
        public static string GetGroupName(string deviceName, int studio)
        {
            return $"{deviceName}_{studio}";
        }

        public Task JoinStudio(string deviceName, int studio)
        {
            return Groups.AddToGroupAsync(Context.ConnectionId, GetGroupName(deviceName, studio));
        }

        public Task LeaveStudio(string deviceName, int studio)
        {
            return Groups.RemoveFromGroupAsync(Context.ConnectionId, GetGroupName(deviceName, studio));
        }
    }
}
