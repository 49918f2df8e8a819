/*
 * Online-meeting event as built by GraphApiClient.ParseMeeting: subject, join link, UTC start and
 * end, organizer and attendee email addresses, and a cancelled flag that is false when Graph omits
 * it.
 */
using System;

namespace BravoTo.Modules.GraphApiInterface.Models
{
    public class MsOnlineMeeting
    {
        public string Id { get; set; }

        public string? Subject { get; set; }
        public string JoinUrl { get; set; }
        /// <summary>
        /// Derived from event times parsed as UTC.
        /// </summary>
        public DateTimeOffset StartDateTime { get; set; } 
        public DateTimeOffset EndDateTime { get; set; }
        public string Organizer { get; set; }
        public string[] Attendees { get; set; }

		public bool IsCancelled { get; set; }
    }
}
