/*
 * Typed SignalR client: each method is an event pushed to browsers, carrying an invitation, a
 * template or signature as raw JSON, or just the removed item's id.
 */
using System.Text.Json.Nodes;
using WebRtcInvitationModule.Models;

namespace WebRtcInvitationModule.Hubs;

/// <summary>
/// The events the server sends to the browser UI.
/// </summary>
public interface IInvitationsHubClient
{
    /// <summary>
    /// SignalR sends each call under the method name, so renaming a member changes the browser's
    /// event.
    /// </summary>
    Task InvitationsReload(string? deviceId, string? studioId);
    Task InvitationCreated(InvitationDto invitation);
    Task InvitationUpdated(InvitationDto invitation);
    Task InvitationDeleted(string id);
    Task InvitationTemplateSaved(JsonObject template);
    Task InvitationTemplateDeleted(string id);
    Task EmailTemplateSaved(JsonObject template);
    Task EmailTemplateDeleted(string id);
    Task EmailSignatureSaved(JsonObject signature);
    Task EmailSignatureDeleted(string id);
    Task StudioEmailDefaultChanged(string studioId, string templateId);
    Task StudioInvitationDefaultChanged(string studioId, string templateId);
}
