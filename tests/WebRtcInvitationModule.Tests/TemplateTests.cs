/*
 * These integration tests drive the running tool over HTTP through one shared ToolHost. Each test
 * logs in as a seeded user and then checks API responses and, where it matters, the JSON data file
 * the tool writes. One test follows a template through create, list, update and delete. Another
 * sets and clears a studio default, and a third checks that the tool role can read but is refused
 * writes. All tests in the class share one host and one data file.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using Xunit;

namespace WebRtcInvitationModule.Tests;

public class TemplateTests : IClassFixture<ToolHost>
{
    private readonly ToolHost _host;

    public TemplateTests(ToolHost host) => _host = host;

    /// <summary>
    /// The data file is read fresh from disk on every call, so assertions see what the tool
    /// actually persisted rather than what the API reports.
    /// </summary>
    private JsonArray FileArray(string name) => (JsonNode.Parse(File.ReadAllText(_host.DataPath))![name] as JsonArray)!;

    [Fact]
    public async Task TemplateSavedListedAndDeletedLandsInTheDataFile()
    {
        var client = _host.Client();
        // The client from WebApplicationFactory keeps cookies, so later calls in this test run as
        // admin.
        await ToolHost.Login(client, "admin", ToolHost.AdminPassword);

        // Templates of MCS config.json are taken over into the data file.
        Assert.Contains("legacy1", await client.GetStringAsync("/api/invitation-templates"));

        var saved = await (await client.PostAsJsonAsync("/api/invitation-templates", new { name = "Morning", label = "Morning show", videoSupport = true }))
            .Content.ReadFromJsonAsync<JsonElement>();
        string id = saved.GetProperty("id").GetString()!;
        Assert.StartsWith("tpl", id);
        // The file must hold exactly the migrated legacy entry followed by the new one, so a newly
        // saved template is appended after the migrated ones.
        var ids = FileArray("InvitationTemplates").Select(t => (string?)t!["id"]).ToList();
        Assert.Equal(new[] { "legacy1", id }, ids);

        // The update sends only a name.
        Assert.Equal(HttpStatusCode.OK, (await client.PutAsJsonAsync("/api/invitation-templates/" + id, new { name = "Evening" })).StatusCode);
        Assert.Contains("Evening", await client.GetStringAsync("/api/invitation-templates"));

        Assert.Equal(HttpStatusCode.OK, (await client.DeleteAsync("/api/invitation-templates/" + id)).StatusCode);
        // This checks the raw file text, so no trace of the id may remain anywhere in the data
        // file.
        Assert.DoesNotContain(id, File.ReadAllText(_host.DataPath));
        // Deleting an id that is already gone returns 404, not a second success.
        Assert.Equal(HttpStatusCode.NotFound, (await client.DeleteAsync("/api/invitation-templates/" + id)).StatusCode);
    }

    [Fact]
    public async Task StudioDefaultIsSetAndRemovedByAnEmptyTemplateId()
    {
        var client = _host.Client();
        await ToolHost.Login(client, "admin", ToolHost.AdminPassword);
        // The key is the device id plus studio number, matching devA studio 1 in the seeded
        // config.
        await client.PutAsJsonAsync("/api/studio-email-defaults/devA_st1", new { templateId = "etpl1" });
        Assert.Equal("etpl1", (await client.GetFromJsonAsync<JsonElement>("/api/studio-email-defaults")).GetProperty("devA_st1").GetString());
        // An empty templateId removes the entry rather than storing an empty value.
        await client.PutAsJsonAsync("/api/studio-email-defaults/devA_st1", new { templateId = "" });
        Assert.False((await client.GetFromJsonAsync<JsonElement>("/api/studio-email-defaults")).TryGetProperty("devA_st1", out _));
    }

    [Fact]
    public async Task ToolUserReadsTemplatesButMayNotWriteThem()
    {
        var client = _host.Client();
        await ToolHost.Login(client, "tool", ToolHost.ToolPassword);
        Assert.Equal(HttpStatusCode.OK, (await client.GetAsync("/api/email-signatures")).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await client.PostAsJsonAsync("/api/email-signatures", new { name = "Mine" })).StatusCode);
        // The tool role is refused writes on a second endpoint family too, not only on signatures.
        Assert.Equal(HttpStatusCode.Forbidden, (await client.PutAsJsonAsync("/api/studio-invitation-defaults/devA_st1", new { templateId = "x" })).StatusCode);
    }
}
