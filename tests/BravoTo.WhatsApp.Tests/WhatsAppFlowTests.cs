/*
 * Runs a local WhatsApp API server and the full web host side by side, wires them together, and
 * drives calls and messages from end to end. InitializeAsync has to start the API server first,
 * because the host is given its URL. After that it sets the PBX, device and webhook credentials,
 * and last it saves the studio page, which registers the webhook. Tests inject webhook events
 * through the API server's /_stub/webhook, so they reach the host with the registered credentials.
 * What the host sent out is read back from /_stub/sent by WaitForSent. Lines made by RegisterLine
 * are kept in _lines so DisposeAsync can close them.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using BravoTo.Core.Tests;
using BravoTo.WebHost.Tests;
using BravoTo.Module.Core.App;
using BravoTo.Module.Core.Models;
using BravoTo.WebHost;
using BravoTo.WebHost.Areas.Identity.Data;
using BravoTo.WebHost.Models.ApiModels;
using BravoTo.WebHost.Pages.Configuration.HybridStudioResources;
using BravoTo.WebHost.Services;
using BravoTo.WebHost.Services.Configuator;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.DependencyInjection;
using WhatsAppApi;

namespace BravoTo.WhatsApp.Tests
{
    /// <summary>
    /// The web host as Program builds it, with the WhatsApp API settings pointing at the WhatsApp API
    /// stand-in, the PBX on loopback and device lines played by the SIP stand-in. The studio's WhatsApp
    /// settings are saved through the studio's WhatsApp page, which registers the webhook at the API.
    /// </summary>
    public sealed class WhatsAppFlowTests : IAsyncLifetime
    {
        private const string Device = "Desk1";
        private const string ApiKey = "studio-1-key";
        /// <summary>
        /// The digits of the +49 country code and the 30123456 number saved on the page; webhook
        /// events and outgoing calls use them as the studio's number.
        /// </summary>
        private const string BusinessNumber = "4930123456";
        private const string WebhookUser = "hook";
        private const string WebhookPassword = "Hook-Passw0rd!";
        // Licence flags a line reports in its digest user name: WhatsApp only.
        private const string WhatsAppLine = "O75.L00.N02.V00.W00.X00.T04";
        /// <summary>
        /// Bounds every wait in these tests: for the INVITE, for the outgoing call, and for each
        /// WaitForSent poll loop.
        /// </summary>
        private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(15);

        /// <summary>
        /// A minimal SDP with one opus audio stream; the tests send it both as the customer's offer
        /// and as the customer's answer.
        /// </summary>
        private const string CustomerSdp =
            "v=0\r\no=- 2 1 IN IP4 127.0.0.1\r\ns=-\r\nt=0 0\r\nm=audio 9 UDP/TLS/RTP/SAVPF 111\r\nc=IN IP4 0.0.0.0\r\na=mid:0\r\na=rtpmap:111 opus/48000/2\r\na=sendrecv\r\n";

        /// <summary>
        /// Collected so DisposeAsync can dispose every line, including those whose registration
        /// assertion failed.
        /// </summary>
        private readonly List<DeviceLine> _lines = new List<DeviceLine>();
        private WebApplication _api;
        private HttpClient _apiClient;
        private HostRun _run;
        private IWebHost _host;
        private HttpClient _client;
        private IPEndPoint _pbx;

        public async Task InitializeAsync()
        {
            // Port 0 lets the operating system choose a free port, so the real address is read
            // back from _api.Urls afterwards; ApiKeys sets the key the studio is saved with.
            _api = WhatsAppApiServer.Create(new[] { "--urls", "http://127.0.0.1:0", "--ApiKeys", ApiKey });
            await _api.StartAsync();
            // Talks to the API server directly, for the /_stub state, sent and webhook endpoints,
            // and not to the web host.
            _apiClient = new HttpClient { BaseAddress = new Uri(_api.Urls.First()) };

            // Overrides WhatsAppApi:BaseUrl so every API call the host makes reaches the local
            // server started above.
            _run = await HostRun.Start(settings: new[] { "--WhatsAppApi:BaseUrl", _api.Urls.First() });
            _host = _run.Host;
            _client = _run.Client;
            // The host's own listening address becomes PublicServerUrl below, which is where the
            // API server later posts webhooks.
            string address = _host.ServerFeatures.Get<IServerAddressesFeature>().Addresses.First();

            var config = _host.Services.GetRequiredService<ICollaborationServerConfiguration>();
            // The PBX endpoint is a free loopback UDP port; device lines register to it in
            // RegisterLine.
            _pbx = new IPEndPoint(IPAddress.Loopback, HostRun.FreeUdpPort());
            await config.SetPbxSettings(new PbxSettingsModel { Ip = "127.0.0.1", Port = _pbx.Port }, writeToConfig: true);
            await config.SetHybridDeviceSettings(new HybridDeviceSettingsModel { DeviceName = Device, DeviceType = HybridDeviceType.MAGIC_TH2_PLUS });
            // These are the Basic credentials the host demands on /whatsapp/incoming; the first
            // test checks that other credentials are refused.
            await config.SetWhatsAppConnectionSettings(new WhatsAppConnectionSettingsModel
            {
                PublicServerUrl = address,
                WebhookUsername = WebhookUser,
                WebhookPassword = WebhookPassword
            });

            // The page model is built inside a scope so that its scoped constructor dependencies
            // resolve, and ActivatorUtilities supplies them.
            using (var scope = _host.Services.CreateScope())
            {
                var page = ActivatorUtilities.CreateInstance<WhatsAppConfigModel>(scope.ServiceProvider);
                page.Input = new WhatsAppConfigModel.InputModel { CountryCode = "+49", PhoneNumber = "30123456", CountryName = "Germany", ApiKey = ApiKey };
                // Calling is enabled here, and the template name and language are the ones the
                // permission-request test expects to see sent.
                page.CallingInput = new WhatsAppConfigModel.CallingInputModel { Enabled = true, CallPermissionTemplateName = "call_me", CallPermissionTemplateLanguage = "de" };
                await page.OnPostSaveAsync(await config.GetHybridDeviceIdFromDeviceName(Device), 1);
                // If this check fails, setup fails, so no test runs against a studio that was not
                // saved.
                Assert.Equal("WhatsApp settings successfully saved.", page.StatusMessage);
            }
        }

        public async Task DisposeAsync()
        {
            // The host is stopped first, then the lines and then the API server; the content root
            // is deleted last.
            await _run.DisposeAsync();
            foreach (var line in _lines)
            {
                line.Dispose();
            }
            await _api.DisposeAsync();
            try
            {
                // An IOException during the delete is swallowed, so a leftover directory never
                // fails a test.
                Directory.Delete(_run.ContentRoot, true);
            }
            catch (IOException)
            {
            }
        }

        [Fact]
        public async Task SavedStudio_IsRegisteredAtTheApi_AndTheWebhookRefusesWrongCredentials()
        {
            // The page save in InitializeAsync is what put the webhook URL and the calling status
            // into the API server's state under the studio's key.
            var state = await _apiClient.GetFromJsonAsync<JsonObject>("/_stub/state");
            // BaseAddress ends with a slash, so the concatenation yields ".../whatsapp/incoming".
            Assert.Equal(_client.BaseAddress + "whatsapp/incoming", (string)state["webhooks"][ApiKey]["url"]);
            Assert.Equal("ENABLED", (string)state["calling_settings"][ApiKey]["status"]);

            // Three cases: no header at all, the right user with a wrong password, and a wrong
            // user with the right password; each one must get 401.
            foreach (var credentials in new[] { null, "hook:wrong", "other:" + WebhookPassword })
            {
                var request = new HttpRequestMessage(HttpMethod.Post, "/whatsapp/incoming") { Content = Json(new JsonObject()) };
                if (credentials != null)
                {
                    // A Basic header is the base64 of "user:password" in UTF-8.
                    request.Headers.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(credentials)));
                }
                Assert.Equal(HttpStatusCode.Unauthorized, (await _client.SendAsync(request)).StatusCode);
            }
            // The API posts with the credentials it was registered with.
            Assert.Equal(200, (int)(await PostWebhook(new JsonObject()))["status"]);
        }

        [Fact]
        public async Task IncomingCall_RingsAWhatsAppLine_AndTheAnswerGoesBackToTheApi()
        {
            var line = await RegisterLine(1);

            // A user-initiated connect event with an SDP offer; the contact's profile name travels
            // in the same change.
            await PostWebhook(new JsonObject
            {
                ["contacts"] = new JsonArray { new JsonObject { ["wa_id"] = "4915100000001", ["profile"] = new JsonObject { ["name"] = "Max Caller" } } },
                ["calls"] = new JsonArray
                {
                    new JsonObject
                    {
                        ["id"] = "wacid.in-1", ["from"] = "4915100000001", ["to"] = BusinessNumber, ["direction"] = "USER_INITIATED", ["event"] = "connect",
                        ["session"] = new JsonObject { ["sdp_type"] = "offer", ["sdp"] = CustomerSdp }
                    }
                }
            });

            // The host rings the registered line, and the caller's profile name shows up in the
            // INVITE's From header.
            var invite = await line.Invite.Task.WaitAsync(Timeout);
            Assert.Contains("Max Caller", invite.Header.From.ToString());
            // The host's reply to the API is a pre_accept action with an SDP answer for the same
            // call id.
            var answer = await WaitForSent("/calling/calls", b => (string)b["action"] == "pre_accept");
            Assert.Equal("wacid.in-1", (string)answer["call_id"]);
            Assert.Equal("answer", (string)answer["session"]["sdp_type"]);
            Assert.StartsWith("v=0", (string)answer["session"]["sdp"]);

            // The studio hangs up through the call action endpoint.
            var hangUp = await _client.PostAsJsonAsync($"/whatsapp/calling/action?deviceId={Device}&studio=1", new { CallId = "wacid.in-1", Action = "terminate" });
            // The call action endpoint reports its outcome in the JSON success field.
            Assert.True((bool)(await hangUp.Content.ReadFromJsonAsync<JsonObject>())["success"]);
        }

        [Fact]
        public async Task LineDialsOut_CallIsPlacedAtTheApi_ConnectsOnTheAcceptedEvent_AndHangUpEndsItThere()
        {
            var line = await RegisterLine(1);

            // Dialling starts from the line; the returned task stays open until the call connects.
            var call = line.Call("4915100000002", 1, "whatsapp");
            var connect = await WaitForSent("/calling/calls", b => (string)b["action"] == "connect");
            Assert.Equal("4915100000002", (string)connect["to"]);
            Assert.Equal("offer", (string)connect["session"]["sdp_type"]);
            var state = await _apiClient.GetFromJsonAsync<JsonObject>("/_stub/state");
            // The call id is the key under which the API server stored the call, looked up here by
            // the dialled number.
            string callId = state["calls"].AsObject().Single(c => (string)c.Value["to"] == "4915100000002").Key;
            // Placing the call at the API is not enough to connect it; the accepted event below is
            // what completes it.
            Assert.False(call.IsCompleted);

            // A single change carries both the connect event with the customer's SDP answer and
            // the ACCEPTED status for the same call id.
            await PostWebhook(new JsonObject
            {
                ["calls"] = new JsonArray
                {
                    new JsonObject
                    {
                        ["id"] = callId, ["from"] = BusinessNumber, ["to"] = "4915100000002", ["direction"] = "BUSINESS_INITIATED", ["event"] = "connect",
                        ["session"] = new JsonObject { ["sdp_type"] = "answer", ["sdp"] = CustomerSdp }
                    }
                },
                ["statuses"] = new JsonArray { new JsonObject { ["id"] = callId, ["status"] = "ACCEPTED", ["recipient_id"] = "4915100000002" } }
            });
            // The call task resolves true once the host has connected the call.
            Assert.True(await call.WaitAsync(Timeout));

            line.HangUp();
            // Hanging up on the line makes the host send terminate for the call id the API server
            // assigned.
            var terminate = await WaitForSent("/calling/calls", b => (string)b["action"] == "terminate");
            Assert.Equal(callId, (string)terminate["call_id"]);
        }

        [Fact]
        public async Task Send_OutsideThe24HourWindow_TextIsRefused_AndTheCallPermissionRequestGoesAsTheStudiosTemplate()
        {
            // This customer has not written yet, so the text is refused; the send endpoint still
            // answers 200 and reports the refusal in success and content.
            var text = await Send(new { To = "+4915100000003", Type = "text", Message = "Hello" });
            Assert.False((bool)text["success"]);
            Assert.Contains("131047", (string)text["content"]);

            // A permission request goes through even outside the window, sent as a template named
            // and localised from the CallingInput saved in InitializeAsync.
            var request = await Send(new { To = "+4915100000003", Type = "call_permission_request" });
            Assert.True((bool)request["success"]);
            var sent = await WaitForSent("/messages", b => (string)b["type"] == "template");
            Assert.Equal("call_me", (string)sent["template"]["name"]);
            Assert.Equal("de", (string)sent["template"]["language"]["code"]);

            // Once the customer has written, the same text goes out.
            await PostWebhook(new JsonObject
            {
                ["messages"] = new JsonArray { new JsonObject { ["id"] = "wamid.in-1", ["from"] = "4915100000003", ["type"] = "text", ["text"] = new JsonObject { ["body"] = "Hi" } } }
            });
            // The inbound message above opens the window, so the same text that was refused now
            // succeeds.
            Assert.True((bool)(await Send(new { To = "+4915100000003", Type = "text", Message = "Hello" }))["success"]);
        }

        private async Task<DeviceLine> RegisterLine(int accountIndex)
        {
            var line = new DeviceLine(_pbx, Device, accountIndex, 1, EncryptionService.DecryptString(string.Empty) + accountIndex, WhatsAppLine);
            // The line is added to the list before Register, so it is disposed even if the
            // registration assertion below fails.
            _lines.Add(line);
            // 200 is the SIP response code for a successful REGISTER at the PBX.
            Assert.Equal(200, await line.Register());
            return line;
        }

        private async Task<JsonObject> Send(object body)
        {
            // Send always expects HTTP 200; whether the message went out is read from the returned
            // JSON.
            var response = await _client.PostAsJsonAsync($"/whatsapp/send?deviceId={Device}&studio=1", body);
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            return await response.Content.ReadFromJsonAsync<JsonObject>();
        }

        /// <summary>Has the API stand-in post one webhook change for the studio's number to the server.</summary>
        private async Task<JsonObject> PostWebhook(JsonObject value)
        {
            // The metadata carries the studio's business number; every injected change is
            // addressed to it.
            value["messaging_product"] = "whatsapp";
            value["metadata"] = new JsonObject { ["display_phone_number"] = BusinessNumber, ["phone_number_id"] = "1" };
            // The change is wrapped in the entry/changes envelope with field "calls", and that
            // same field is used for message events too.
            var payload = new JsonObject
            {
                ["object"] = "whatsapp_business_account",
                ["entry"] = new JsonArray { new JsonObject { ["id"] = "1", ["changes"] = new JsonArray { new JsonObject { ["field"] = "calls", ["value"] = value } } } }
            };
            // The API server forwards the payload to the host's webhook; its JSON reply carries
            // the status the host answered with.
            var response = await _apiClient.PostAsync("/_stub/webhook", Json(payload));
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            return await response.Content.ReadFromJsonAsync<JsonObject>();
        }

        /// <summary>
        /// Polls the requests the API server received on the given path every 100 ms and returns
        /// the first body that match accepts; bodies from earlier requests count too. Once Timeout
        /// has passed, the Assert fails the test.
        /// </summary>
        private async Task<JsonNode> WaitForSent(string path, Func<JsonNode, bool> match)
        {
            var deadline = DateTime.UtcNow + Timeout;
            while (true)
            {
                var sent = await _apiClient.GetFromJsonAsync<JsonArray>("/_stub/sent?path=" + path);
                // Requests with no body are skipped before match is called.
                var found = sent.Select(s => s["body"]).FirstOrDefault(b => b != null && match(b));
                if (found != null)
                {
                    return found;
                }
                Assert.True(DateTime.UtcNow < deadline, $"nothing matching was sent to {path}");
                await Task.Delay(100);
            }
        }

        /// <summary>
        /// Serialises the node as a UTF-8 JSON request body.
        /// </summary>
        private static StringContent Json(JsonNode node) => new StringContent(node.ToJsonString(), Encoding.UTF8, "application/json");
    }
}
