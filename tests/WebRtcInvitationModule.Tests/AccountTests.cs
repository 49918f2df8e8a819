/*
 * Checks sign-in, session and rate limiting against a ToolHost shared by the tests of each class.
 * Each client returned by ToolHost.Client keeps its session cookie between requests, which is what
 * the /me checks depend on. RateLimitTests has its own class and so its own fixture instance; its
 * ten failed logins therefore do not count against AccountTests.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Xunit;

namespace WebRtcInvitationModule.Tests;

public class AccountTests : IClassFixture<ToolHost>
{
    private readonly ToolHost _host;

    public AccountTests(ToolHost host) => _host = host;

    [Fact]
    public async Task ToolUserLogsInAndTheCookieCarriesTheSession()
    {
        var client = _host.Client();
        var login = await ToolHost.Login(client, "tool", ToolHost.ToolPassword);
        Assert.Equal(HttpStatusCode.OK, login.StatusCode);
        var body = await login.Content.ReadFromJsonAsync<JsonElement>();
        Assert.True(body.GetProperty("success").GetBoolean());
        // The tool user signs in but is reported as not an admin.
        Assert.False(body.GetProperty("user").GetProperty("isAdmin").GetBoolean());

        var me = await client.GetFromJsonAsync<JsonElement>("/api/account/me");
        Assert.Equal("tool", me.GetProperty("username").GetString());
        // The session cookie alone is enough for the template endpoint.
        Assert.Equal(HttpStatusCode.OK, (await client.GetAsync("/api/invitation-templates")).StatusCode);

        await client.PostAsync("/api/account/logout", null);
        // After logout, the same client gets 401, so the cookie no longer carries a session.
        Assert.Equal(HttpStatusCode.Unauthorized, (await client.GetAsync("/api/account/me")).StatusCode);
    }

    [Fact]
    public async Task LoginIsRefusedWithoutTheRoleAndWithAWrongPassword()
    {
        var client = _host.Client();
        // Correct credentials without the required role give 403, not 401.
        Assert.Equal(HttpStatusCode.Forbidden, (await ToolHost.Login(client, "plain", ToolHost.PlainPassword)).StatusCode);
        // The user without the role is signed straight out again.
        Assert.Equal(HttpStatusCode.Unauthorized, (await client.GetAsync("/api/account/me")).StatusCode);
        // A wrong password gives 401, and the client still has no session afterwards.
        Assert.Equal(HttpStatusCode.Unauthorized, (await ToolHost.Login(client, "admin", "wrong")).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await client.GetAsync("/api/invitations/devices")).StatusCode);
    }
}

public class RateLimitTests : IClassFixture<ToolHost>
{
    private readonly ToolHost _host;

    public RateLimitTests(ToolHost host) => _host = host;

    [Fact]
    public async Task TheEleventhLoginWithinAMinuteIsRefused()
    {
        var client = _host.Client();
        // The ten failures use different user names, so the limit is not tied to one user.
        for (int i = 0; i < 10; i++)
            Assert.Equal(HttpStatusCode.Unauthorized, (await ToolHost.Login(client, "nobody" + i, "x")).StatusCode);
        // The eleventh attempt is refused with 429 even with valid credentials.
        Assert.Equal(HttpStatusCode.TooManyRequests, (await ToolHost.Login(client, "tool", ToolHost.ToolPassword)).StatusCode);
    }
}
