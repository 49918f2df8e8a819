/*
 * Packs link id, device id and studio into one encrypted id; decryption returns false on failure.
 */
namespace BravoTo.WebHost.Services
{
  public interface IWebRtcLinkEncryptionService
  {
    string EncryptLinkId(string webRtcLinkId, string hybridDeviceId, int studio);
    bool TryDecryptLinkId(string id, out string webRtcLinkId, out string hybridDeviceId, out int studio);
  }
}
