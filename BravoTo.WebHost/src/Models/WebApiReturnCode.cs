/*
 * Result codes for Web API calls: zero is success and every failure is negative, banded by area,
 * e.g. -10 to -12 accounts, -20 onward Teams.
 */
namespace BravoTo.WebHost.Models
{
  public enum WebApiReturnCode
  {
    NO_ERROR = 0,
    INVALID_ENCRYPTION_VERSION = -1,
    INVALID_INPUT_PARAMETER = -2,
    COLLABORATION_TOOL_NOT_AVAILABLE = -3,
    HYBRID_DEVICE_NOT_REGISTERED = -4,
    EMAIL_SEND_ERROR = -5,
    ACCOUNT_NOT_FOUND = -10,
    ACCOUNT_NOT_REGISTERED = -11,
    ACCOUNT_BUSY = -12,
    CALL_NOT_FOUND = -15,
    TEAMS_NOT_CONNECTED = -20,
    TEAMS_MEETING_JOIN_ERROR = -21,
    WEBRTC_LINK_NOT_FOUND = -30
  }
}
