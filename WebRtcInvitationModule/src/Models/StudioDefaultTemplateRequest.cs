namespace WebRtcInvitationModule.Models
{
  /// <summary>
  /// Request model for setting or retrieving the default invitation template for a studio.
  /// </summary>
  /// <param name="TemplateId">The template ID (email or invitation template).</param>
  public record StudioDefaultTemplateRequest(string TemplateId);
}
