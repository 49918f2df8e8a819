/*
 * Reasons a WebRTC call ends, numbered implicitly from None as 0.
 */
namespace BravoTo.WebHost.Models
{
  public enum WebRtcHangUpReason
  {
    None,
    WebRtcNotAvailable,
    IncorrectLinkFormat,
    CallAlreadyActive,
    LinkNotFound,
    UnableToStartCall,
    NoPbxClientAvailable
  }
}
