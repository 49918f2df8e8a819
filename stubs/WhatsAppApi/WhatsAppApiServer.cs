// Stand-in for the WhatsApp Business calling/messaging cloud API (360dialog) that 007 WhatsApp360DialogClient and
// 013 (WhatsAppWebhookController, WhatsAppConfig page, WhatsAppWebhookRegistrar) call over HTTPS. Written from those
// callers: it checks the API key header, keeps the webhook registration, calling settings, calls and media of each
// key, applies the 24-hour customer service window to free-form messages, and records every request it accepts.
// Control endpoints under /_stub/ let a try or a test read what was sent and post a webhook event to the server.
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;

namespace WhatsAppApi
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            WhatsAppApiServer.Create(args).Run();
        }
    }

    public class WhatsAppApiServer
    {
        private static readonly TimeSpan CustomerServiceWindow = TimeSpan.FromHours(24);
        private static readonly HttpClient WebhookClient = new HttpClient();

        private readonly object _lock = new object();
        private readonly string _keyHeader;
        private readonly HashSet<string> _validKeys;
        private readonly string _mediaCdnHost;
        private readonly List<JsonObject> _sent = new List<JsonObject>();
        private readonly Dictionary<string, JsonObject> _webhooks = new Dictionary<string, JsonObject>();
        private readonly Dictionary<string, JsonNode> _callingSettings = new Dictionary<string, JsonNode>();
        private readonly Dictionary<string, JsonObject> _calls = new Dictionary<string, JsonObject>();
        private readonly Dictionary<string, DateTime> _lastInbound = new Dictionary<string, DateTime>();
        private readonly Dictionary<string, JsonObject> _permissions = new Dictionary<string, JsonObject>();
        private readonly Dictionary<string, (byte[] Data, string MimeType)> _media = new Dictionary<string, (byte[], string)>();
        private string _lastRegisteredKey;

        public WhatsAppApiServer(IConfiguration configuration)
        {
            _keyHeader = configuration["ApiKeyHeaderName"] ?? "D360-API-KEY";
            _validKeys = new HashSet<string>((configuration["ApiKeys"] ?? "")
                .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
            _mediaCdnHost = (configuration["MediaCdnHost"] ?? "https://lookaside.fbsbx.com").TrimEnd('/');
        }

        /// <summary>
        /// Builds the server; <c>--urls</c> sets the address, <c>--ApiKeys a,b</c> the accepted keys (any key if none).
        /// </summary>
        public static WebApplication Create(string[] args)
        {
            var builder = WebApplication.CreateBuilder(args);
            var app = builder.Build();
            new WhatsAppApiServer(app.Configuration).Map(app);
            return app;
        }

        public void Map(WebApplication app)
        {
            // Health is a fixed AVAILABLE for every key in this stub, whereas the real API reports
            // the number's actual sending status, which can be limited or blocked.
            app.MapGet("/health_status", (HttpContext ctx) => Api(ctx, null, key => Results.Json(new
            {
                health_status = new { can_send_message = "AVAILABLE", entities = new[] { new { entity_type = "PHONE_NUMBER", can_send_message = "AVAILABLE" } } }
            })));
            MapPost(app, "/v1/configs/webhook", ctx => ApiWithBody(ctx, RegisterWebhook));
            MapPost(app, "/calling/settings", ctx => ApiWithBody(ctx, SetCallingSettings));
            app.MapGet("/calling/permissions/{number}", (HttpContext ctx, string number) => Api(ctx, null, key => GetPermission(key, number)));
            MapPost(app, "/calling/calls", ctx => ApiWithBody(ctx, CallAction));
            MapPost(app, "/messages", ctx => ApiWithBody(ctx, SendMessage));
            app.MapGet("/whatsapp_business/attachments/", (HttpContext ctx) => Api(ctx, null, key => DownloadMedia(ctx.Request.Query["mid"])));
            app.MapGet("/{mediaId}", (HttpContext ctx, string mediaId) => Api(ctx, null, key => GetMediaUrl(mediaId)));

            app.MapGet("/_stub/sent", (HttpContext ctx) =>
            {
                string path = ctx.Request.Query["path"];
                lock (_lock)
                {
                    return Results.Json(_sent.Where(s => path == null || (string)s["path"] == path).Select(s => s.DeepClone()).ToList());
                }
            });
            app.MapGet("/_stub/state", () =>
            {
                lock (_lock)
                {
                    return Results.Json(new JsonObject
                    {
                        ["webhooks"] = ToJson(_webhooks),
                        ["calling_settings"] = ToJson(_callingSettings),
                        ["calls"] = ToJson(_calls)
                    });
                }
            });
            MapPost(app, "/_stub/media", async ctx =>
            {
                var stream = new MemoryStream();
                await ctx.Request.Body.CopyToAsync(stream);
                var id = Guid.NewGuid().ToString("N");
                lock (_lock)
                {
                    _media[id] = (stream.ToArray(), ctx.Request.ContentType ?? "application/octet-stream");
                }
                return Results.Json(new { id });
            });
            MapPost(app, "/_stub/webhook", PostWebhook);
        }

        // A lambda taking only HttpContext would bind to RequestDelegate and drop the result.
        private static void MapPost(WebApplication app, string pattern, Func<HttpContext, Task<IResult>> handler)
            => app.MapPost(pattern, (Delegate)handler);

        private IResult Api(HttpContext ctx, JsonObject body, Func<string, IResult> handle)
        {
            string key = ctx.Request.Headers[_keyHeader];
            if (string.IsNullOrEmpty(key) || (_validKeys.Count > 0 && !_validKeys.Contains(key)))
            {
                return Error(401, 0, "Invalid api key");
            }
            lock (_lock)
            {
                var result = handle(key);
                if (!(result is IStatusCodeHttpResult status) || (status.StatusCode ?? 200) < 300)
                {
                    _sent.Add(new JsonObject
                    {
                        ["time"] = DateTime.UtcNow,
                        ["method"] = ctx.Request.Method,
                        ["path"] = ctx.Request.Path.Value,
                        ["key"] = key,
                        ["body"] = body?.DeepClone()
                    });
                }
                return result;
            }
        }

        private async Task<IResult> ApiWithBody(HttpContext ctx, Func<string, JsonObject, IResult> handle)
        {
            JsonObject body;
            try
            {
                body = await JsonNode.ParseAsync(ctx.Request.Body) as JsonObject;
            }
            catch (JsonException)
            {
                body = null;
            }
            if (body == null)
            {
                return Error(400, 100, "Invalid parameter: request body must be a JSON object");
            }
            return Api(ctx, body, key => handle(key, body));
        }

        private IResult RegisterWebhook(string key, JsonObject body)
        {
            var url = (string)body["url"];
            if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || (uri.Scheme != "http" && uri.Scheme != "https"))
            {
                return Error(400, 100, "Invalid parameter: url");
            }
            _webhooks[key] = new JsonObject { ["url"] = url, ["headers"] = body["headers"]?.DeepClone() ?? new JsonObject() };
            _lastRegisteredKey = key;
            return Results.Json(new { url });
        }

        private IResult SetCallingSettings(string key, JsonObject body)
        {
            var status = (string)body["calling"]?["status"];
            if (status != "ENABLED" && status != "DISABLED")
            {
                return Error(400, 100, "Invalid parameter: calling.status");
            }
            _callingSettings[key] = body["calling"].DeepClone();
            return Results.Json(new { success = true });
        }

        private IResult GetPermission(string key, string number)
        {
            _permissions.TryGetValue(PermissionKey(key, number), out var permission);
            var expiry = (long?)permission?["expiration_time"];
            if (expiry != null && DateTimeOffset.FromUnixTimeSeconds(expiry.Value) < DateTimeOffset.UtcNow)
            {
                permission = null;
            }
            var granted = permission != null;
            return Results.Json(new JsonObject
            {
                ["messaging_product"] = "whatsapp",
                ["permission"] = permission?.DeepClone() ?? new JsonObject { ["status"] = "no_permission" },
                ["actions"] = new JsonArray
                {
                    new JsonObject { ["action_name"] = "send_call_permission_request", ["can_perform_action"] = !granted },
                    new JsonObject { ["action_name"] = "start_call", ["can_perform_action"] = granted }
                }
            });
        }

        private IResult CallAction(string key, JsonObject body)
        {
            var action = (string)body["action"];
            var sdp = (string)body["session"]?["sdp"];
            if (action == "connect")
            {
                var to = (string)body["to"];
                if (string.IsNullOrEmpty(to) || string.IsNullOrEmpty(sdp) || (string)body["session"]?["sdp_type"] != "offer")
                {
                    return Error(400, 100, "Invalid parameter: to and an SDP offer are required");
                }
                // A business-initiated call starts here without checking the call permission that
                // NoteWebhook records, whereas the real calling API refuses to call a user who has
                // not granted permission.
                var id = "wacid." + Guid.NewGuid().ToString("N");
                _calls[id] = new JsonObject { ["key"] = key, ["direction"] = "BUSINESS_INITIATED", ["to"] = to, ["state"] = "RINGING", ["offer"] = sdp };
                return Results.Json(new { messaging_product = "whatsapp", calls = new[] { new { id } } });
            }

            var callId = (string)body["call_id"];
            if (callId == null || !_calls.TryGetValue(callId, out var call) || (string)call["key"] != key)
            {
                return Error(404, 138000, "Call not found: " + callId);
            }
            var state = (string)call["state"];
            if (state == "ENDED")
            {
                return Error(400, 138001, "Call already ended: " + callId);
            }
            switch (action)
            {
                case "pre_accept":
                case "accept":
                    if ((string)call["direction"] != "USER_INITIATED" || string.IsNullOrEmpty(sdp) || (string)body["session"]?["sdp_type"] != "answer")
                    {
                        return Error(400, 100, "Invalid parameter: an incoming call and an SDP answer are required");
                    }
                    call["state"] = action == "accept" ? "ACCEPTED" : "PRE_ACCEPTED";
                    call["answer"] = sdp;
                    break;
                case "reject":
                    if ((string)call["direction"] != "USER_INITIATED" || state == "ACCEPTED")
                    {
                        return Error(400, 100, "Invalid parameter: only a ringing incoming call can be rejected");
                    }
                    call["state"] = "ENDED";
                    break;
                case "terminate":
                    call["state"] = "ENDED";
                    break;
                default:
                    return Error(400, 100, "Invalid parameter: action");
            }
            return Results.Json(new { messaging_product = "whatsapp", success = true });
        }

        private IResult SendMessage(string key, JsonObject body)
        {
            var to = (string)body["to"];
            var type = (string)body["type"] ?? "text";
            if ((string)body["messaging_product"] != "whatsapp" || string.IsNullOrEmpty(to) || body[type] == null)
            {
                return Error(400, 100, "Invalid parameter: messaging_product, to and the " + type + " object are required");
            }
            // Only template messages may open a conversation; anything else needs a customer message within 24 hours.
            if (type != "template"
                && (!_lastInbound.TryGetValue(PermissionKey(key, to), out var last) || DateTime.UtcNow - last > CustomerServiceWindow))
            {
                return Error(400, 131047, "Re-engagement message: more than 24 hours have passed since the customer last replied to this number.");
            }
            // Any template name and content is accepted here, whereas the real API rejects a
            // template that is not approved for the account.
            var id = "wamid." + Guid.NewGuid().ToString("N");
            return Results.Json(new
            {
                messaging_product = "whatsapp",
                contacts = new[] { new { input = to, wa_id = Digits(to) } },
                messages = new[] { new { id } }
            });
        }

        private IResult GetMediaUrl(string mediaId)
        {
            if (!_media.TryGetValue(mediaId, out var media))
            {
                return Error(404, 100, "Media not found: " + mediaId);
            }
            // The media URL returned here never expires, whereas the Cloud API's media URLs stay
            // valid for only about five minutes.
            return Results.Json(new
            {
                messaging_product = "whatsapp",
                id = mediaId,
                url = _mediaCdnHost + "/whatsapp_business/attachments/?mid=" + mediaId,
                mime_type = media.MimeType,
                file_size = media.Data.Length
            });
        }

        private IResult DownloadMedia(string mediaId)
        {
            if (mediaId == null || !_media.TryGetValue(mediaId, out var media))
            {
                return Error(404, 100, "Media not found: " + mediaId);
            }
            return Results.Bytes(media.Data, media.MimeType);
        }

        /// <summary>
        /// Forwards a webhook payload to the URL registered with the given key (query <c>key</c>, else the last
        /// registered one) with the registered headers, and takes note of the inbound messages, calls and permission
        /// replies it carries.
        /// </summary>
        private async Task<IResult> PostWebhook(HttpContext ctx)
        {
            var raw = await new StreamReader(ctx.Request.Body).ReadToEndAsync();
            JsonObject webhook;
            string key;
            lock (_lock)
            {
                key = ctx.Request.Query["key"].FirstOrDefault() ?? _lastRegisteredKey;
                if (key == null || !_webhooks.TryGetValue(key, out webhook))
                {
                    return Results.Json(new { error = "no webhook registered" }, statusCode: 404);
                }
                NoteWebhook(key, JsonNode.Parse(raw));
            }
            using var request = new HttpRequestMessage(HttpMethod.Post, (string)webhook["url"])
            {
                Content = new StringContent(raw, Encoding.UTF8, "application/json")
            };
            foreach (var header in webhook["headers"].AsObject())
            {
                request.Headers.TryAddWithoutValidation(header.Key, (string)header.Value);
            }
            try
            {
                using var response = await WebhookClient.SendAsync(request);
                return Results.Json(new { status = (int)response.StatusCode });
            }
            catch (HttpRequestException e)
            {
                return Results.Json(new { error = e.Message }, statusCode: 502);
            }
        }

        private void NoteWebhook(string key, JsonNode payload)
        {
            foreach (var change in (payload?["entry"]?.AsArray() ?? new JsonArray()).SelectMany(e => e?["changes"]?.AsArray() ?? new JsonArray()))
            {
                var value = change?["value"];
                foreach (var msg in value?["messages"]?.AsArray() ?? new JsonArray())
                {
                    var from = (string)msg?["from"];
                    if (from == null) continue;
                    _lastInbound[PermissionKey(key, from)] = DateTime.UtcNow;
                    var reply = msg["interactive"]?["call_permission_reply"];
                    if ((string)reply?["response"] == "accept")
                    {
                        _permissions[PermissionKey(key, from)] = (bool?)reply["is_permanent"] == true
                            ? new JsonObject { ["status"] = "permanent" }
                            : new JsonObject { ["status"] = "temporary", ["expiration_time"] = (long?)reply["expiration_timestamp"] ?? DateTimeOffset.UtcNow.AddDays(7).ToUnixTimeSeconds() };
                    }
                }
                foreach (var call in value?["calls"]?.AsArray() ?? new JsonArray())
                {
                    var id = (string)call?["id"];
                    if (id == null) continue;
                    var direction = (string)call["direction"] ?? "USER_INITIATED";
                    var evt = (string)call["event"] ?? "connect";
                    if (direction == "USER_INITIATED" && evt == "connect" && !_calls.ContainsKey(id))
                    {
                        _calls[id] = new JsonObject { ["key"] = key, ["direction"] = direction, ["from"] = (string)call["from"], ["state"] = "RINGING", ["offer"] = (string)call["session"]?["sdp"] };
                    }
                    else if (_calls.TryGetValue(id, out var known))
                    {
                        known["state"] = evt == "terminate" ? "ENDED" : evt == "connect" ? "ACCEPTED" : known["state"]?.DeepClone();
                    }
                }
                foreach (var status in value?["statuses"]?.AsArray() ?? new JsonArray())
                {
                    if ((string)status?["id"] is string id && _calls.TryGetValue(id, out var known))
                    {
                        known["state"] = (string)status["status"] == "REJECTED" ? "ENDED" : (string)status["status"];
                    }
                }
            }
        }

        private static string PermissionKey(string key, string number) => key + "|" + Digits(number);

        private static string Digits(string number) => new string((number ?? "").Where(char.IsDigit).ToArray());

        private static JsonObject ToJson<T>(Dictionary<string, T> items) where T : JsonNode
            => new JsonObject(items.Select(i => KeyValuePair.Create(i.Key, i.Value?.DeepClone())));

        private static IResult Error(int status, int code, string message)
            => Results.Json(new { error = new { code, message } }, statusCode: status);
    }
}
