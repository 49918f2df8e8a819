/*
 * One hybrid device: its Id, DeviceName, integer DeviceType and InvitationToolLicenseEnc string.
 */
namespace BravoTo.Module.Configuration.Models
{
    public class CS_HybridDeviceSettings
    {
        public string Id { get; set; }
        public string DeviceName { get; set; }
        public int DeviceType { get; set; }
        public string InvitationToolLicenseEnc { get; set; }
    }
}
