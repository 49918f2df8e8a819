/*
 * Holds a delegate type for callbacks that report a changed WebRtcConnectState.
 */
using BravoTo.Module.Core.Models;



namespace BravoTo.Module.Core.CollaborationTools.WebRtc
{
    public static class WebRtcFunctionDelegates
    {
        public delegate void WebRtcConnectStateUpdateDelegate(WebRtcConnectState connectState);
    }
}
