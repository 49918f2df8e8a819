using System.Threading.Tasks;
using BravoTo.Module.Core.App;
using BravoTo.Module.Core.Models;
using BravoTo.WebHost.Models;
using BravoTo.WebHost.Services;
using Microsoft.AspNetCore.SignalR;

namespace BravoTo.WebRtc.Tests
{
    // TEMPORARY copy of the planned WebRtcHub.StartCall until the hub may be edited.
    internal static class WebRtcHub
    {
        public static async Task<string> StartCall(CollaborationServer collaborationServer, WebRtcConnectionManager connectionManager, string connectionId,
            IClientProxy caller, WebRtcSessionInfo session, WebRtcClientSettingsInfo clientSettings, string clientInfo)
        {
            if (!collaborationServer.CollaborationTools.TryGetWebRtc(out var webRtc))
            {
                await caller.SendAsync("HangUp", WebRtcHangUpReason.WebRtcNotAvailable);
                return null;
            }

            void OnWebRtcInitialized(string newCallId)
            {
                if (ReferenceEquals(webRtc.GetSessionInfoOfActiveCall(newCallId), session))
                    connectionManager.AddClient(connectionId, session.Id, newCallId);
            }

            collaborationServer.CollaborationTools.WebRtcInitialized += OnWebRtcInitialized;
            string callId;
            try
            {
                callId = await webRtc.StartCall(session, clientSettings, clientInfo);
            }
            finally
            {
                collaborationServer.CollaborationTools.WebRtcInitialized -= OnWebRtcInitialized;
            }

            if (string.IsNullOrEmpty(callId))
            {
                connectionManager.RemoveClient(connectionId);
                await caller.SendAsync("HangUp", WebRtcHangUpReason.UnableToStartCall);
                return null;
            }
            if (webRtc.GetSessionInfoOfActiveCall(callId) == null && connectionManager.RemoveClient(connectionId))
            {
                await caller.SendAsync("HangUp", WebRtcHangUpReason.NoPbxClientAvailable);
                return null;
            }
            return callId;
        }
    }
}
