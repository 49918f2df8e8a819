/*
 * Four states for invitation tool notification status, from unconfigured to failed.
 */
namespace BravoTo.WebHost.Services.InvitationTool
{
    public enum InvitationToolNotificationState
    {
        NOT_CONFIGURED,
        NOT_USED_YET,
        OK,
        FAILED,
    }
}
