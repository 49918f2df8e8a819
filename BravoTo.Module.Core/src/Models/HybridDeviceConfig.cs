/*
 * Associates a device name with a HybridDeviceType value.
 */
namespace BravoTo.Module.Core.Models
{
	public class HybridDeviceConfig
	{
		public string DeviceName { get; set; }
		public HybridDeviceType Type { get; set; }
	}
}
