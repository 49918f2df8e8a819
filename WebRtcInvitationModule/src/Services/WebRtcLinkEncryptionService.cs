using System.Text;

namespace WebRtcInvitationModule.Services;

/// <summary>
/// Combines WebRtcLinkId, HybridDeviceId and Studio into a single Base64 string.
/// Format: Base64(UTF8(WebRtcLinkId + "_" + HybridDeviceId + "_" + Studio))
/// </summary>
public static class WebRtcLinkEncryptionService
{
    /// <summary>
    /// Despite the name, this is Base64 encoding only and reversible by anyone. Underscores in the
    /// ids make the three parts ambiguous to split.
    /// </summary>
    public static string EncryptLinkId(string webRtcLinkId, string hybridDeviceId, int studio)
    {
        // Combine values into a single string
        var combined = webRtcLinkId + "_" + hybridDeviceId + "_" + studio;

        // Base64 encode
        var bytes = Encoding.UTF8.GetBytes(combined);
        return Convert.ToBase64String(bytes);
    }
}
