/*
 * One WebRTC session for a device name and studio, with a label, description, optional UTC start
 * and end, and target mail.
 */
using System;

namespace BravoTo.Module.Configuration.Models
{
    public class CS_WebRtcSession
    {
        public string Id { get; set; }
        public string Label { get; set; }
        public string DeviceName { get; set; }
        public int Studio { get; set; }
        public string Description { get; set; }
        public DateTime? StartUtc { get; set; }
        public DateTime? EndUtc { get; set; }
        public string TargetMail { get; set; }
    }
}
