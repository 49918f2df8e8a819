using BravoTo.WebHost.Services;
using BravoTo.WebHost.Services.StatusInfo;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.SignalR;

namespace BravoTo.WebHost.Hubs
{
    /// <summary>
    /// Hub of the dashboard. The server pushes the updates through WebUiClientsUpdater (method names in
    /// INotificationHub and WebUiClientsUpdater); a client asks for the device list and subscribes to the
    /// statistics of one call.
    /// </summary>
    [Authorize]
    public class NotificationHub : Hub
    {
        private readonly CallStatisticsClientObserver _callStatisticsObserver;
        private readonly ICollaborationServerHybridDeviceStatusInfo _deviceStatusInfo;

        public NotificationHub(CallStatisticsClientObserver callStatisticsObserver, ICollaborationServerHybridDeviceStatusInfo deviceStatusInfo)
        {
            _callStatisticsObserver = callStatisticsObserver;
            _deviceStatusInfo = deviceStatusInfo;
        }

        /// <summary>
        /// Answers the caller with "SetHybridDevices".
        /// </summary>
        public async Task GetHybridDevices()
        {
            await Clients.Caller.SendAsync(nameof(INotificationHub.SetHybridDevices), await _deviceStatusInfo.GetHybridDeviceInfos());
        }

        public void SubscribeCallStatistics(string deviceName, int accountIndex)
        {
            _callStatisticsObserver.Subscribe(Context.ConnectionId, deviceName, accountIndex);
        }

        public void UnsubscribeCallStatistics()
        {
            _callStatisticsObserver.Unsubscribe(Context.ConnectionId);
        }

        public override Task OnDisconnectedAsync(Exception exception)
        {
            _callStatisticsObserver.Unsubscribe(Context.ConnectionId);
            return base.OnDisconnectedAsync(exception);
        }
    }
}
