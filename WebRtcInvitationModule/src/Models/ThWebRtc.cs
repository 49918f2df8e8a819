/*
 * Represents a stored WebRTC invitation record with its schedule, caller details, media options
 * and chosen templates.
 */
using System;

namespace WebRtcInvitationModule.Models;

public class ThWebRtc
{
    public Guid Id { get; set; }

    public int ClusterId { get; set; }

    public string Label { get; set; } = string.Empty;

    public string DeviceName { get; set; } = string.Empty;

    /// <summary>
    /// Initialized with null! only to silence nullable warnings, so it stays null until assigned
    /// despite its non-nullable type.
    /// </summary>
    public string Description { get; set; } = null!;

    public DateTime? StartUtc { get; set; }

    public DateTime? ExpirationUtc { get; set; }

    /// <summary>
    /// A byte, so the index ranges from 0 to 255.
    /// </summary>
    public byte StudioIndex { get; set; }

    public int? CallerId { get; set; }

    public string? FullName { get; set; }

    public string? Email { get; set; }

    public DateTime? CreatedLtc { get; set; }

    public bool? VideoSupport { get; set; }

    public bool? DualChannelAudioSupport { get; set; }

    public string? DualChannelAudioChannel1Label { get; set; }

    public string? DualChannelAudioChannel2Label { get; set; }

    public string? AdditionalParameters { get; set; }

    public int? TalkbackSupport { get; set; }

    public string? TalkbackLabel { get; set; }

    public string? Timezone { get; set; }

    public string? InvitationTemplateId { get; set; }

    public string? EmailTemplateId { get; set; }
}
