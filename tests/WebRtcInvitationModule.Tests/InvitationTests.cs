/*
 * Covers the invitation API and the reload hub against a ToolHost shared within the class. The
 * device list is expected to be empty, with no devices, studios or call-in lines, because no
 * device licence can be read. The write tests check that validation runs before the licence check,
 * and that the licence check refuses both create and delete. The hub test subscribes to
 * InvitationsReload and then posts change notices to the internal endpoint.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.SignalR.Client;
using Xunit;

namespace WebRtcInvitationModule.Tests;

public class InvitationTests : IClassFixture<ToolHost>
{
    private readonly ToolHost _host;

    public InvitationTests(ToolHost host) => _host = host;

    [Fact]
    public async Task DevicesWhoseLicenceDoesNotReadAreHidden()
    {
        var client = _host.Client();
        // Even the admin sees nothing, so hiding depends on the licence, not on the role.
        await ToolHost.Login(client, "admin", ToolHost.AdminPassword);
        var devices = await client.GetFromJsonAsync<JsonElement>("/api/invitations/devices");
        Assert.Empty(devices.GetProperty("devices").EnumerateArray());
        Assert.Empty(devices.GetProperty("studios").EnumerateArray());
        Assert.Empty(devices.GetProperty("callInLines").EnumerateArray());
        Assert.Empty((await client.GetFromJsonAsync<JsonElement>("/api/invitations")).EnumerateArray());
    }

    [Fact]
    public async Task InvitationWritesAreRefusedForMissingLabelAndUnlicensedStudio()
    {
        var client = _host.Client();
        await ToolHost.Login(client, "tool", ToolHost.ToolPassword);

        // The missing label is caught first and gives 400 with its message.
        var missingLabel = await client.PostAsJsonAsync("/api/invitations", new { deviceId = "devA", studioId = "devA_st1" });
        Assert.Equal(HttpStatusCode.BadRequest, missingLabel.StatusCode);
        Assert.Contains("Label is required.", await missingLabel.Content.ReadAsStringAsync());

        var unlicensed = await client.PostAsJsonAsync("/api/invitations", new { label = "Morning show", deviceId = "devA", studioId = "devA_st1", callInLines = new[] { "L3" } });
        // With a label present, the unlicensed studio gives 403, and the delete below is refused
        // the same way.
        Assert.Equal(HttpStatusCode.Forbidden, unlicensed.StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await client.DeleteAsync("/api/invitations/" + Guid.NewGuid() + "?deviceId=devA&studioId=devA_st1")).StatusCode);
    }

    [Fact]
    public async Task ChangeNoticeFromTheMainServerReloadsConnectedPages()
    {
        var client = _host.Client();
        var reload = new TaskCompletionSource<(string?, string?)>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The hub is reached with a client that never logged in.
        await using var hub = new HubConnectionBuilder().WithUrl(new Uri(client.BaseAddress!, "invitationsHub")).Build();
        // The handler is registered before StartAsync, so a notice that arrives right after
        // connecting is not missed.
        hub.On<string?, string?>("InvitationsReload", (deviceId, studioId) => reload.TrySetResult((deviceId, studioId)));
        await hub.StartAsync();

        // Studio 0 is refused with 400, and no reload is sent for it.
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsync("/api/internal/invitations-changed?deviceName=Hybrid%20A&studio=0", null)).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await client.PostAsync("/api/internal/invitations-changed?deviceName=Hybrid%20A&studio=2", null)).StatusCode);
        // Device name "Hybrid A" resolves to devA, and studio 2 to devA_st2, in the pushed reload.
        Assert.Equal(("devA", "devA_st2"), await reload.Task.WaitAsync(TimeSpan.FromSeconds(15)));
    }
}
