/*
 * Describes one Teams meeting. The times and the cancelled flag are nullable, so missing values
 * stay null, and all attendees are held in a single string.
 */
using System;

namespace BravoTo.WebHost.Models.ApiModels
{
    public class TeamsMeetingModel
    {
        public string EventId { get; set; }
        public string Subject { get; set; }
        public DateTime? StartTime { get; set; }
        public DateTime? EndTime { get; set; }
        public string Organizer { get; set; }
        public string Attendees { get; set; }
        public string JoinUrl { get; set; }
        public bool? IsCancelled { get; set; }
    }
}
