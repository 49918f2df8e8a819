/*
 * Defines three user roles; the last three members are aliases sharing values 0, 1 and 2.
 */
using System.ComponentModel.DataAnnotations;

namespace BravoTo.WebHost.Models
{
  public enum Role
  {
    ADMINISTRATOR,
    [Display(Name = "WebRTC Invitation Manager")] WEBRTCMANAGER,
    MEMBER,
    Administrator = ADMINISTRATOR,
    WebRtcToolUser = WEBRTCMANAGER,
    StandardUser = MEMBER
  }
}
