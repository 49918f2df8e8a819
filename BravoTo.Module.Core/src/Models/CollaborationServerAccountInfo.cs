/*
 * Describes one account on a device: its index, its studio numbers, independent capability flags
 * and a mutable list of tool types. Both collections default to empty rather than null.
 */
namespace BravoTo.Module.Core.Models
{
	public class CollaborationServerAccountInfo
	{
		public string DeviceName { get; set; } = string.Empty;
        public int AccountIndex { get; set; }
		public IEnumerable<int> Studios { get; set; } = Enumerable.Empty<int>();
		public bool HasMcsTypeFlags { get; set; }
		public bool HasTeams { get; set; }
		public bool HasWebRTC { get; set; }
		public bool HasWhatsApp { get; set; }
		public bool HasVideo { get; set; }
		public bool HasWebRTCInvitationTool { get; set; }
		public IList<CollaborationToolType> AvailableTools { get; set; } = new List<CollaborationToolType>();
	}
}
