/*
 * Groups per-tool quality thresholds under one enable flag, which defaults to true; each tool's
 * thresholds start at the defaults of ConnectionQualityThresholds.
 */
namespace BravoTo.Module.Core.Models
{
	public class ConnectionQualitySettings
	{
		public bool Enabled { get; set; } = true;

		public ConnectionQualityThresholds Teams { get; set; } = new ConnectionQualityThresholds();

		public ConnectionQualityThresholds WebRtc { get; set; } = new ConnectionQualityThresholds();

		public ConnectionQualityThresholds WhatsApp { get; set; } = new ConnectionQualityThresholds();

		/// <summary>
		/// Never returns null: a tool property set to null, or any tool other than Teams, WebRTC or
		/// WhatsApp, gets a new object with default thresholds.
		/// </summary>
		public ConnectionQualityThresholds GetThresholds(CollaborationToolType tool)
		{
			switch (tool)
			{
				case CollaborationToolType.TEAMS:
					return Teams ?? new ConnectionQualityThresholds();

				case CollaborationToolType.WEBRTC:
					return WebRtc ?? new ConnectionQualityThresholds();

				case CollaborationToolType.WHATSAPP:
					return WhatsApp ?? new ConnectionQualityThresholds();

				default:
					return new ConnectionQualityThresholds();
			}
		}
	}
}
