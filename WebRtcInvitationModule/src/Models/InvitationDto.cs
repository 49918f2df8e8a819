/*
 * Defines the invitation request model, checked by data-annotation validation, and the device
 * lookup response, whose lists link zones, studios and call-in lines back to devices by id.
 */
using System.ComponentModel.DataAnnotations;

namespace WebRtcInvitationModule.Models
{
  // --- Models ---
  public class InvitationDto
  {
    public string? Id { get; set; }
    public string? Name { get; set; }

    /// <summary>
    /// EmailAddressAttribute accepts null, so Email may be left out, but a given value must have a
    /// valid address format.
    /// </summary>
    [EmailAddress(ErrorMessage = "Email is not a valid email address.")]
    public string? Email { get; set; }

    /// <summary>
    /// Label, DeviceId and StudioId are the only required fields; a missing one fails model
    /// validation with the message shown.
    /// </summary>
    [Required(ErrorMessage = "Label is required.")]
    public string? Label { get; set; }

    public string? Description { get; set; }

    [Required(ErrorMessage = "Device is required.")]
    public string? DeviceId { get; set; }

    [Required(ErrorMessage = "Studio is required.")]
    public string? StudioId { get; set; }

    public bool VideoSupport { get; set; }
    public bool DualAudio { get; set; }
    public string? DualAudioLabel1 { get; set; }
    public string? DualAudioLabel2 { get; set; }
    public bool Talkback { get; set; }
    public string? TalkbackLabel { get; set; }
    public string? TalkbackInterface { get; set; }
    /// <summary>
    /// Starts as an empty list, so ids can be added without a null check.
    /// </summary>
    public List<string> CallInLines { get; set; } = new();
    public bool ExclusiveLink { get; set; }
    public string? ValidStart { get; set; }
    public string? ValidEnd { get; set; }
    public string? Timezone { get; set; }
    public string? DurationPreset { get; set; }
    public string? EmailTemplateId { get; set; }
    public string? InvitationTemplateId { get; set; }
    public bool SendEmail { get; set; } = true; // Default: send email on creation
    public string? Lang { get; set; }
    public EmailContentDto? EmailOverride { get; set; }
    /// <summary>
    /// Nullable, so an unset state can be told apart from false.
    /// </summary>
    public bool? EmailSent { get; set; }
    public string? EmailError { get; set; }
    public string? Link { get; set; }
  }

  /// <summary>
  /// Each list starts empty; items refer to devices through DeviceId, and call-in lines also refer
  /// to studios through StudioId.
  /// </summary>
  public class InvitationDevicesResponseDto
  {
    public List<InvitationDeviceDto> Devices { get; set; } = new();
    public List<InvitationZoneDto> Zones { get; set; } = new();
    public List<InvitationStudioDto> Studios { get; set; } = new();
    public List<InvitationCallInLineDto> CallInLines { get; set; } = new();
  }
  public class InvitationDeviceDto
  {
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string TypeName { get; set; } = string.Empty;
    public int LineCount { get; set; }
  }

  public class InvitationZoneDto
  {
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string DeviceId { get; set; } = string.Empty;
  }

  public class InvitationStudioDto
  {
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string DeviceId { get; set; } = string.Empty;
    /// <summary>
    /// ZoneId may be null, leaving the studio under its device without a zone.
    /// </summary>
    public string? ZoneId { get; set; }
  }

  public class InvitationCallInLineDto
  {
    public string Id { get; set; } = string.Empty;
    public string Label { get; set; } = string.Empty;
    public string DeviceId { get; set; } = string.Empty;
    public string StudioId { get; set; } = string.Empty;
  }

}
