using BravoTo.Module.Common.Licensing;
using WebRtcInvitationModule.Models;

namespace WebRtcInvitationModule.Services;

/// <summary>
/// Studio-authorisation of the WebRTC Invitation Tool: the encrypted license stored per device
/// lists the studios that may run the Tool.
/// </summary>
public static class InvitationToolLicense
{
    /// <summary>Is the Invitation Tool allowed for one studio of one device?</summary>
    public static bool IsStudioLicensed(CS_HybridDeviceSettings device, int studio)
        => GetPayload(device).IsStudioLicensed(studio);

    /// <summary>Is the Invitation Tool allowed for any studio of this device?</summary>
    public static bool IsDeviceLicensed(CS_HybridDeviceSettings device)
        => GetPayload(device).IsAnyStudioLicensed();

    /// <summary>
    /// Overload that looks the device up by Id in the configuration; an unknown deviceId counts as
    /// not licensed instead of throwing.
    /// </summary>
    public static bool IsStudioLicensed(McsConfig config, string deviceId, int studio)
    {
        var device = config.HybridDevices.FirstOrDefault(d => d.Id == deviceId);
        return device != null && IsStudioLicensed(device, studio);
    }

    private static InvitationToolLicensePayload GetPayload(CS_HybridDeviceSettings device)
    {
        // A missing license string is passed as empty, which DecryptPassword returns as empty
        // without decrypting, so Parse receives the empty payload.
        var raw = McsConfigReader.DecryptPassword(device.InvitationToolLicenseEnc ?? string.Empty);
        return InvitationToolLicensePayload.Parse(raw, device.DeviceName);
    }
}
