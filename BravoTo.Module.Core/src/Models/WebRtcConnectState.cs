/*
 * Two connection states; NOT_CONFIGURED is 0, INITIALIZED is explicitly 3.
 */
namespace BravoTo.Module.Core.Models
{
    public enum WebRtcConnectState
    {
        NOT_CONFIGURED,
        INITIALIZED = 3
    }
}
