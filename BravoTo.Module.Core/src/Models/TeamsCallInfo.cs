/*
 * State of one incoming Teams call: identifiers, Graph user or meeting details, the UTC ringing
 * start and an answered flag. The list of tried account indices is get-only and starts empty.
 */
using BravoTo.Modules.GraphApiInterface.Models;

namespace BravoTo.Module.Core.Models
{
	public class TeamsCallInfo
	{
		public string? CallId { get; set; }
		public string? SourceDisplayName { get; set; }
		public string? UserMailOrMeetingId { get; set; }
		public MsUser? UserInfo { get; set; }
		public MsOnlineMeeting? MeetingInfo { get; set; }
		public DateTime RingingSinceUtc { get; set; }
		public bool HybridAnswered { get; set; }
		public List<int> TriedAccountIndices { get; } = new();
	}
}
