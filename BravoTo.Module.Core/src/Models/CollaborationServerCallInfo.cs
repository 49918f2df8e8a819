/*
 * Snapshot of one call: tool type, device name, studio, account index, display name and city, an
 * NDI streaming flag, and audio and video codec values.
 */
using BravoTo.Module.Domain.Enums;

namespace BravoTo.Module.Core.Models
{
	public class CollaborationServerCallInfo
	{
        public CollaborationToolType Tool { get; set; }
		public string? HybridDeviceName { get; set; }
        public int Studio { get; set; }
		public int AccountIndex { get; set; }
		public string? DisplayName { get; set; }
		public string? City { get; set; }
		public bool IsNdiStreamingActive { get; set; }
		public GarvidexAudioCodec AudioCodec { get; set; }
		public GarvidexVideoCodec VideoCodec { get; set; }
	}
}
