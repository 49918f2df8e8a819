/*
 * Describes a WebRTC session entry. It has start and expiry times in UTC, a studio index, an
 * optional caller link, contact details, and audio, video and talkback options.
 */
using System;

namespace BravoTo.Module.HybridDatabaseAccess.Models
{
    public class ThWebRtc
    {
        /// <summary>
        /// Id, ClusterId and StudioIndex are non-nullable and never assigned here, so they keep
        /// their type defaults until set.
        /// </summary>
        public Guid Id { get; set; }
        public int ClusterId { get; set; }
        public string Description { get; set; }
        public string Label { get; set; }
        public DateTime? StartUtc { get; set; }
        public DateTime? ExpirationUtc { get; set; }
        public string DeviceName { get; set; }
        public byte StudioIndex { get; set; }
        public int? CallerId { get; set; }
        public string FullName { get; set; }
        public string Email { get; set; }
        public DateTime? CreatedLtc { get; set; }
        public bool? VideoSupport { get; set; }
        public bool? DualChannelAudioSupport { get; set; }
        public string DualChannelAudioChannel1Label { get; set; }
        public string DualChannelAudioChannel2Label { get; set; }
        public string AdditionalParameters { get; set; }
        public int? TalkbackSupport { get; set; }
        public string TalkbackLabel { get; set; }
    }
}
