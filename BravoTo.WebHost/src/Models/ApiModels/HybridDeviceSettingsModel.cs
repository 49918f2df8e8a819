/*
 * Pairs a device id and name with a HybridDeviceType value from the core models, without any
 * logic.
 */
using BravoTo.Module.Core.Models;

namespace BravoTo.WebHost.Models.ApiModels
{
    public class HybridDeviceSettingsModel
    {
        public string Id { get; set; }
        public string DeviceName { get; set; }
        public HybridDeviceType DeviceType { get; set; }
    }
}
