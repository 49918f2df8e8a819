/*
 * Names Web API encryption versions; only version 1 exists, numbered 1.
 */
namespace BravoTo.WebHost.Models
{
  public enum WebApiEncryptionVersion
  {
    VERSION_1 = 1
  }
}
