/*
 * Fixes each message status to an explicit number, so reordering members keeps values.
 */
namespace BravoTo.WebHost.Models.ApiModels
{
  public enum MessageStatus
  {
    New = 0,
    Replied = 1,
    CallRequested = 2,
    Dismissed = 3,
    Sent = 4
    
  }
}
