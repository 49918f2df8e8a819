/*
 * Serves the WhatsApp side of the web host: HTTP endpoints for the studio UI, the inbound webhook,
 * and calls out to the WhatsApp API. UI endpoints turn a device name or GUID into a hybrid device
 * id. They then fetch that device and studio's WhatsApp settings and database connection, and read
 * or change chat rows through a new HybridDbInterface. The webhook checks Basic credentials,
 * answers at once and processes the payload in the background. It saves messages for every studio
 * the business number is configured for, and passes messages and call events to SignalR studio
 * groups and the WhatsApp collaboration tool. Static dictionaries carry each call's state across
 * requests until LogCallEndedMessageAsync writes its single chat entry.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using BravoTo.WebHost.Extensions;
using BravoTo.WebHost.Hubs;
using BravoTo.WebHost.Models;
using BravoTo.WebHost.Models.ApiModels;
using BravoTo.WebHost.Services;
using BravoTo.WebHost.Services.Configuator;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Options;
using Serilog;
using BravoTo.Module.Core.App;
using BravoTo.Module.Core.CollaborationTools.WhatsApp;
using BravoTo.Module.Core.Models;
using BravoTo.Module.Common.Models;
using BravoTo.Module.HybridDatabaseAccess;
using BravoTo.Module.HybridDatabaseAccess.Models;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace BravoTo.WebHost.Controllers
{
    /// <summary>
    /// ASP.NET Core builds a new controller for every request, so call state that must live from
    /// one webhook to the next sits in the static fields below, not in instance fields.
    /// </summary>
    [ApiController]
    [Route("whatsapp")]
    public class WhatsAppWebhookController : ControllerBase
    {
        /// <summary>
        /// Logger tagged in the constructor with the API log context; it is also used by the
        /// background webhook processing after the HTTP response has gone out.
        /// </summary>
        private readonly ILogger _logger;
        /// <summary>
        /// Pushes chat messages and call events to the UI; every push targets the group built by
        /// StudioHub.GetGroupName from a device name and a studio number.
        /// </summary>
        private readonly IHubContext<StudioHub> _hubContext;
        /// <summary>
        /// Source of device ids, WhatsApp settings, per-studio database connections, webhook
        /// credentials and the public-URL block decision used by the endpoints.
        /// </summary>
        private readonly ICollaborationServerConfiguration _collaborationServerConfig;
        /// <summary>
        /// Only its WebRootPath is read, to place downloaded media under the web root.
        /// </summary>
        private readonly IHostingEnvironment _env;
        /// <summary>
        /// Gives access to the WhatsApp collaboration tool through TryGetWhatsApp; the call code
        /// skips the tool steps whenever that returns false.
        /// </summary>
        private readonly CollaborationServer _collaborationServer;
        // 360dialog API endpoints and header name, taken from the configuration.
        private readonly WhatsAppApiOptions _waApi;

        /// <summary>
        /// Upper bound GetMessages puts on pageSize, so a request for 500 rows is cut to 200; the
        /// contact chat endpoint does not apply it.
        /// </summary>
        private const int MaxMessagesPageSize = 200;

        /// <summary>
        /// All dependencies come from dependency injection; the options value is read once here and
        /// kept for this instance.
        /// </summary>
        public WhatsAppWebhookController(
            ILogger logger,
            IHubContext<StudioHub> hubContext,
            ICollaborationServerConfiguration collaborationServerConfig,
            IHostingEnvironment env,
            CollaborationServer collaborationServer,
            IOptions<WhatsAppApiOptions> whatsAppApi)
        {
            // ForContext returns a Serilog logger that adds a "context" property with
            // LogContext.Api to each event it writes.
            _logger = logger.ForContext("context", LogContext.Api);
            _hubContext = hubContext;
            _collaborationServerConfig = collaborationServerConfig;
            _env = env;
            _collaborationServer = collaborationServer;
            // Url() of these options builds the endpoint addresses, and MediaCdnHost is swapped
            // for BaseUrl in media download links.
            _waApi = whatsAppApi.Value;
        }

        // ---------- Incoming call interaction tracking ----------
        // WhatsApp may deliver the same connect webhook several times. Every copy would start a PBX
        // call, so the handled call ids have to be guarded across requests.
        // Call start timestamps to accurately calculate call duration even if 360dialog missclculates it
        private static readonly ConcurrentDictionary<string, DateTime> _callStartTimes = new ConcurrentDictionary<string, DateTime>();
        // Calls declined by the customer or ended by the agent before they connected
        // - logged as "Rejected Call" instead of "Missed Call".
        private static readonly ConcurrentDictionary<string, bool> _rejectedCallIds = new ConcurrentDictionary<string, bool>();
        // Calls that were accepted/connected before ending - logged as voice calls with their duration.
        private static readonly ConcurrentDictionary<string, bool> _connectedCallIds = new ConcurrentDictionary<string, bool>();
        // Atomically claimed on receipt, released when the call could not be started or once
        // the end of the call has been logged.
        private static readonly ConcurrentDictionary<string, bool> _handledCallIds = new ConcurrentDictionary<string, bool>();
        // Detaches the WhatsApp tool event handlers of an incoming call, keyed by call id.
        private static readonly ConcurrentDictionary<string, Action> _callCleanups = new ConcurrentDictionary<string, Action>();
        // Call ids that already got a "call ended" chat entry, with the time the entry was written.
        // Bounded to the retention period so long-running services do not leak memory.
        private static readonly ConcurrentDictionary<string, DateTime> _loggedCallIds = new ConcurrentDictionary<string, DateTime>();
        /// <summary>
        /// Entries of _loggedCallIds older than this are removed by PruneLoggedCallIds, which runs
        /// after each new call id is logged; an end event for the same call arriving after that
        /// would log a second entry.
        /// </summary>
        private static readonly TimeSpan LoggedCallIdRetention = TimeSpan.FromHours(24);
        /// <summary>
        /// Minimum gap between two "webhook credentials not configured" warnings, so a server that
        /// keeps receiving webhooks without credentials logs that warning at most once an hour.
        /// </summary>
        private static readonly TimeSpan WebhookPasswordWarningInterval = TimeSpan.FromHours(1);
        /// <summary>
        /// Time of the last such warning; MinValue makes the first check log right away. It is
        /// static so the throttle spans requests.
        /// </summary>
        private static DateTime _lastWebhookPasswordWarningUtc = DateTime.MinValue;

        // ================================================================
        // GET /whatsapp/health
        // ================================================================
        [HttpGet("health")]
        public IActionResult Health()
        {
            // Even the health probe honours the public-URL block, so a caller routed through a
            // blocked public URL gets 401 rather than the reachable message.
            if (IsBlockedFromPublicUrl("/whatsapp/health")) { return Unauthorized(); }

            // Answers only whether this controller is reached; no database or WhatsApp API call is
            // made.
            return Ok(new
            {
                Success = true,
                Message = "WhatsApp is reachable"
            });
        }

        // ================================================================
        // GET /whatsapp/messages?deviceId=xxx&page=1&pageSize=50&search=xxx&numbers=a,b,c
        // Returns WhatsApp messages for a device/studio (paged).
        // Optional: search = free-text filter across all filterable fields,
        //           numbers = restrict to these client numbers (filter menu).
        // ================================================================
        [HttpGet("messages")]
        public async Task<IActionResult> GetMessages(
            [FromQuery] string   deviceId,
            [FromQuery] int      studio,
            [FromQuery] int      page     = 1,
            [FromQuery] int      pageSize = 50,
            [FromQuery] string   search   = null,
            [FromQuery] string   numbers  = null)
        {
            // Rejected with 401 before any parameter handling when the request came through the
            // public URL and API calls from there are blocked.
            if (IsBlockedFromPublicUrl("/whatsapp/messages")) { return Unauthorized(); }

            // Any exception below, database failures included, becomes a 500 whose body carries
            // the exception message.
            try
            {
                // Page numbers below 1 are lifted to 1, so page=0 or page=-3 both return the first
                // page.
                page     = Math.Max(1, page);
                // pageSize is clamped to 1..MaxMessagesPageSize: 0 becomes 1, 50 stays 50, 500
                // becomes 200.
                pageSize = Math.Max(1, Math.Min(pageSize, MaxMessagesPageSize));
                // A missing search becomes the empty string, which is both passed to the query and
                // echoed back in the Search field.
                search   = search?.Trim() ?? string.Empty;
                // Client numbers may be separated by commas or semicolons and blanks are dropped,
                // so "a, b;;c" yields a, b and c, and a missing value yields no filter numbers.
                var numberList = (numbers ?? string.Empty)
                    .Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(n => n.Trim())
                    .Where(n => n.Length > 0)
                    .ToList();

                _logger.Debug("Fetching WhatsApp messages for device {DeviceId} studio {Studio} (page {Page}, search {Search}, {NumberCount} numbers).",
                    deviceId,
                    studio,
                    page,
                    search,
                    numberList.Count);

                // accept either a human device name or a GUID for device
                var hybridDeviceId = deviceId;
                // A value that parses as a GUID is used as the hybrid device id directly; anything
                // else is taken as a device name and looked up.
                if (!Guid.TryParse(deviceId, out _))
                {
                    hybridDeviceId = await _collaborationServerConfig.GetHybridDeviceIdFromDeviceName(deviceId);
                }

                // An unknown device is answered with 200 and an empty JSON array rather than the
                // paged object returned on success, so callers see two response shapes.
                if (string.IsNullOrEmpty(hybridDeviceId))
                {
                    _logger.Warning("Hybrid device {DeviceId} not found.", deviceId);
                    return Ok(new List<object>());
                }

                // get the WhatsApp business number for this device + studio combo
                var whatsAppSettings = await _collaborationServerConfig.GetWhatsAppSettings(hybridDeviceId, studio);
                // NormalizePhone strips "+", spaces and dashes; with no settings the number is
                // null and the next check returns early.
                var businessNumber = NormalizePhone(whatsAppSettings?.WhatsAppNumber);

                // Without a business number no chat history can be matched, which is again
                // answered with an empty array.
                if (string.IsNullOrEmpty(businessNumber))
                {
                    _logger.Debug("WhatsApp number not configured for device {DeviceId} studio {Studio}.", hybridDeviceId, studio);
                    return Ok(new List<object>());
                }

                // Each device and studio pair has its own database connection details.
                var connection = await _collaborationServerConfig.GetHybridDatabaseConnection(hybridDeviceId, studio);

                if (connection == null)
                {
                    _logger.Warning("No database connection configured for device {DeviceId}.", hybridDeviceId);
                    return Ok(new List<object>());
                }

                // A new connection string and HybridDbInterface are built for every request; the
                // same pattern repeats in each endpoint below.
                var connectionString = $"Server={connection.SqlServer};Database={connection.SqlDatabase};User Id={connection.SqlUser};Password={connection.SqlPassword};";
                var hybridDb         = new HybridDbInterface(connectionString);

                // Rows to skip are (page - 1) * pageSize: page 3 with 50 per page skips 100 rows
                // and takes the next 50. The deviceId goes to the query as the caller sent it,
                // name or GUID, not the resolved hybrid id.
                var (messages, totalCount) = await hybridDb.GetWhatsAppMessagesAsync(
                    deviceId,
                    studio,
                    businessNumber,
                    (page - 1) * pageSize,
                    pageSize,
                    search,
                    numberList);

                // MediaData is only needed by the local capture pipeline - never send it to the UI
                foreach (var m in messages) { m.MediaData = null; }

                _logger.Debug("Returning {Count} of {Total} WhatsApp messages for device {DeviceId} studio {Studio} (page {Page}).",
                    messages.Count,
                    totalCount,
                    deviceId,
                    studio,
                    page);

                // HasMore compares the rows covered so far with the total: page 3 of 50 covers
                // 150, so a total of 151 gives true and a total of 150 gives false.
                return Ok(new
                {
                    Success  = true,
                    Messages = messages,
                    Total    = totalCount,
                    Page     = page,
                    PageSize = pageSize,
                    HasMore  = (page * pageSize) < totalCount,
                    Search   = search
                });
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Failed to get WhatsApp messages for device {DeviceId} studio {Studio}.", deviceId, studio);
                // The 500 body uses the same Success and Message shape as the other endpoints'
                // failures.
                return StatusCode(StatusCodes.Status500InternalServerError, new
                {
                    Success = false,
                    Message = ex.Message
                });
            }
        }

        // ================================================================
        // GET /whatsapp/contact/messages?deviceId=xxx&studio=1&clientNumber=+43...&page=1&pageSize=30
        // Returns one chat window: messages exchanged with a single contact within a studio.
        // ================================================================
        [HttpGet("contact/messages")]
        public async Task<IActionResult> GetContactMessages(
            [FromQuery] string deviceId,
            [FromQuery] int studio,
            [FromQuery] string clientNumber,
            [FromQuery] int page = 1,
            [FromQuery] int pageSize = 30)
        {
            if (IsBlockedFromPublicUrl("/whatsapp/contact/messages")) { return Unauthorized(); }

            try
            {
                // accept either a human device name or a GUID for device
                var hybridDeviceId = deviceId;
                // Same device resolution as GetMessages, but an unresolved name is not checked
                // here and goes straight on to the settings lookup.
                if (!Guid.TryParse(deviceId, out _))
                {
                    hybridDeviceId = await _collaborationServerConfig.GetHybridDeviceIdFromDeviceName(deviceId);
                }

                // get the WhatsApp business number for this device + studio combo
                var whatsAppSettings = await _collaborationServerConfig.GetWhatsAppSettings(hybridDeviceId, studio);
                var businessNumber = NormalizePhone(whatsAppSettings?.WhatsAppNumber);

                if (string.IsNullOrEmpty(businessNumber))
                {
                    _logger.Debug("WhatsApp number not configured for device {DeviceId} studio {Studio}.", hybridDeviceId, studio);
                    // With no business number the reply has the same fields as a real page, with
                    // Total 0 and HasMore false, so the chat window can render it unchanged.
                    return Ok(new { Success = true, Messages = new List<object>(), Total = 0, Page = page, PageSize = pageSize, HasMore = false });
                }

                var connection = await _collaborationServerConfig.GetHybridDatabaseConnection(hybridDeviceId, studio);

                if (connection == null)
                {
                    // A missing database connection is answered like a missing number, without a
                    // log entry.
                    return Ok(new { Success = true, Messages = new List<object>(), Total = 0, Page = page, PageSize = pageSize, HasMore = false });
                }

                var connectionString = $"Server={connection.SqlServer};Database={connection.SqlDatabase};User Id={connection.SqlUser};Password={connection.SqlPassword};";
                var hybridDb = new HybridDbInterface(connectionString);

                // page and pageSize are used as sent, without the clamping of GetMessages; page 2
                // with 30 per page skips 30 rows and takes the next 30.
                var (messages, totalCount) = await hybridDb.GetContactMessagesAsync(clientNumber, businessNumber, null, (page - 1) * pageSize, pageSize);

                // MediaData is only needed by the local capture pipeline - never send it to the UI
                foreach (var m in messages) { m.MediaData = null; }

                _logger.Debug("Returning {Count} of {Total} WhatsApp messages for contact {ClientNumber} (device {DeviceId} studio {Studio}, page {Page}).",
                    messages.Count, totalCount, clientNumber, hybridDeviceId, studio, page);

                // HasMore uses the same page * pageSize < total rule as GetMessages.
                return Ok(new
                {
                    Success  = true,
                    Messages = messages,
                    Total    = totalCount,
                    Page     = page,
                    PageSize = pageSize,
                    HasMore  = (page * pageSize) < totalCount
                });
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Failed to get WhatsApp messages of contact {ClientNumber} for device {DeviceId} studio {Studio}.", clientNumber, deviceId, studio);
                return StatusCode(StatusCodes.Status500InternalServerError, new
                {
                    Success = false,
                    Message = ex.Message
                });
            }
        }

        // ================================================================
        // DELETE /whatsapp/contact/messages?deviceId=xxx&studio=1&clientNumber=+43...
        // Deletes the whole chat window of one contact within a studio.
        // ================================================================
        [HttpDelete("contact/messages")]
        public async Task<IActionResult> DeleteContactMessages(
            [FromQuery] string deviceId,
            [FromQuery] int studio,
            [FromQuery] string clientNumber)
        {
            if (IsBlockedFromPublicUrl("/whatsapp/contact/messages")) { return Unauthorized(); }

            try
            {
                // accept either a human device name or a GUID for device
                var hybridDeviceId = deviceId;
                if (!Guid.TryParse(deviceId, out _))
                {
                    hybridDeviceId = await _collaborationServerConfig.GetHybridDeviceIdFromDeviceName(deviceId);
                }

                // get the WhatsApp business number for this device + studio combo
                var whatsAppSettings = await _collaborationServerConfig.GetWhatsAppSettings(hybridDeviceId, studio);
                var businessNumber = NormalizePhone(whatsAppSettings?.WhatsAppNumber);

                if (string.IsNullOrEmpty(businessNumber))
                {
                    // A missing number or connection is answered with 200 and Success false, so
                    // the caller reads the outcome from the body, not from the status code.
                    return Ok(new { Success = false });
                }

                var connection = await _collaborationServerConfig.GetHybridDatabaseConnection(hybridDeviceId, studio);

                if (connection == null)
                {
                    return Ok(new { Success = false });
                }

                var connectionString = $"Server={connection.SqlServer};Database={connection.SqlDatabase};User Id={connection.SqlUser};Password={connection.SqlPassword};";
                var hybridDb = new HybridDbInterface(connectionString);

                // The outcome of the delete comes back from the database layer and is passed on as
                // Success.
                var success = await hybridDb.DeleteContactMessagesAsync(clientNumber, businessNumber);

                _logger.Debug("WhatsApp messages of contact {ClientNumber} deleted for device {DeviceId} studio {Studio}. Success: {Success}",
                    clientNumber, hybridDeviceId, studio, success);

                return Ok(new
                {
                    Success = success
                });
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Failed to delete WhatsApp messages of contact {ClientNumber} for device {DeviceId} studio {Studio}.", clientNumber, deviceId, studio);
                return StatusCode(StatusCodes.Status500InternalServerError, new
                {
                    Success = false,
                    Message = ex.Message
                });
            }
        }

        // ================================================================
        // POST /whatsapp/incoming
        // Called by 360dialog for every incoming WhatsApp message or call.
        // ================================================================
        [HttpPost("incoming")]
        public async Task<IActionResult> Incoming()
        {
            // Unlike the UI endpoints, the webhook is not checked against the public-URL block;
            // the Basic credentials checked by IsAuthorizedWebhookRequestAsync guard it instead.
            if (!await IsAuthorizedWebhookRequestAsync())
            {
                _logger.Warning("WhatsApp webhook request from {RemoteIp} rejected due to invalid credentials.",
                    HttpContext.Connection.RemoteIpAddress);

                // The 401 is returned before the body is read.
                return Unauthorized();
            }

            // The body is read as text first so it can be logged as received before it is parsed.
            using var reader = new StreamReader(Request.Body);
            var rawBody = await reader.ReadToEndAsync();

            _logger.Debug("Received raw WhatsApp webhook body: {RawBody}", rawBody);

            WhatsAppWebhookPayload payload;

            try
            {
                // Case-insensitive matching lets JSON names that differ from the property names
                // only in case bind. A body of literal null yields a null payload, which the later
                // steps tolerate, while an empty body throws and is caught below.
                payload = JsonSerializer.Deserialize<WhatsAppWebhookPayload>(rawBody, new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true
                });
            }
            catch (System.Text.Json.JsonException ex)
            {
                _logger.Warning(ex, "Unable to parse WhatsApp webhook.");
                // A body that cannot be parsed is still answered with 200, and nothing is
                // processed.
                return Ok();
            }

            // Null-conditional access keeps this log line working for a null payload.
            _logger.Debug("WhatsApp webhook received: type={Object}, {Count} entry/entries.",
                payload?.Object,
                payload?.Entry?.Count ?? 0);

            // Acknowledge 360dialog immediately. The webhook processing below talks to several
            // other services (WhatsApp API, database, SignalR), and 360dialog retries webhooks
            // that are not acknowledged promptly. Exceptions after the acknowledge are
            // handled by the catch-all inside ProcessIncomingWebhookAsync.
            _ = Task.Run(() => ProcessIncomingWebhookAsync(payload));

            // The 200 goes out while ProcessIncomingWebhookAsync may still be running, so that
            // method must not read Request, Response or HttpContext, and its failures never reach
            // the sender.
            return Ok();
        }

        /// <summary>
        /// Walks the entries, changes and values of the payload. For each value it finds all studio
        /// settings of the receiving business number, then handles its messages, its call events
        /// and its call statuses, in that order. A failure inside one studio's message handling is
        /// caught for that studio only. Any other exception, in the call and status loops too, ends
        /// the whole payload through the catch at the end.
        /// </summary>
        private async Task ProcessIncomingWebhookAsync(WhatsAppWebhookPayload payload)
        {
            try
            {
                // Each level treats a null list as empty, so a partial payload is skipped rather
                // than failing.
                foreach (var entry in payload?.Entry ?? Enumerable.Empty<WhatsAppEntry>())
                {
                    foreach (var change in entry.Changes ?? Enumerable.Empty<WhatsAppChange>())
                    {
                        var value = change.Value;
                        // A change without a value carries nothing to process.
                        if (value == null) { continue; }

                        var phoneNumberId = value.Metadata?.PhoneNumberId;
                        // The business number comes from the metadata display number, normalized
                        // so it matches the stored settings; "+43 1 234-56" becomes "43123456".
                        var toPhone = NormalizePhone(value.Metadata?.DisplayPhoneNumber);

                        _logger.Debug("WhatsApp webhook for business number {Phone} (PhoneNumberId {PhoneNumberId}, entry {EntryId}).",
                            toPhone, phoneNumberId, entry.Id);

                        // Without a business number no studio can be found, so the change is
                        // skipped.
                        if (string.IsNullOrWhiteSpace(toPhone))
                        {
                            _logger.Debug("WhatsApp webhook without business number ignored.");
                            continue;
                        }

                        // a business number can be configured for several studios
                        var allSettings = await _collaborationServerConfig.GetAllWhatsAppSettingsByPhoneAsync(toPhone);

                        // An unknown business number skips the change with a warning; its messages
                        // and calls are not stored anywhere.
                        if (allSettings == null || !allSettings.Any())
                        {
                            _logger.Warning("WhatsApp number {Phone} is not configured.", toPhone);
                            continue;
                        }

                        // process messages
                        foreach (var msg in value.Messages ?? Enumerable.Empty<WebhookMessage>())
                        {
                            // Finds the sender's contact entry: by user id when the message has
                            // one, otherwise by wa_id with or without "+", so a From of "+436601"
                            // matches a WaId of "436601" and the other way round.
                            var contact = value.Contacts?.FirstOrDefault(c =>
                                (msg.FromUserId != null && c.UserId == msg.FromUserId)
                                || c.WaId == msg.From
                                || c.WaId == msg.From?.TrimStart('+')
                                || "+" + c.WaId == msg.From);

                            // The profile name, or "Unknown" when no contact or profile is
                            // present; this value is also cached below.
                            var fromName = contact?.Profile?.Name ?? "Unknown";
                            // Only text messages carry a body; for other types this stays empty
                            // and the type switch fills the fields.
                            var messageText = msg.Text?.Body ?? string.Empty;

                            var consumerWhatsAppID = msg.FromUserId ?? contact?.UserId ?? string.Empty;
                            var consumerUsername = contact?.Profile?.Username ?? string.Empty;
                            // The client number is the sender's From; when that is empty the
                            // username is used, then the user id, and with all three empty it ends
                            // up as the empty string.
                            var clientNumber = !string.IsNullOrEmpty(msg.From) ? msg.From : (!string.IsNullOrEmpty(consumerUsername) ? consumerUsername : consumerWhatsAppID);

                            // Caches the profile name under the client number; call events that
                            // arrive without a matching contact look the name up there.
                            WhatsAppProfileNameCache.Remember(clientNumber, fromName);

                            _logger.Debug("WhatsApp {Type} message from {From} received for {ToPhone}.", msg.Type, clientNumber, toPhone);
                            _logger.Debug("WhatsApp message details | BSUID: {BsuId} | Name: {Name} | Username: {Username} | Message: {Message}", 
                                consumerWhatsAppID, fromName, consumerUsername, messageText);

                            // save to DB and push to SignalR for each device+studio the number is configured for
                            foreach (var settings in allSettings)
                            {
                                // This try covers one studio only: a database or SignalR failure
                                // for one studio is logged and the next studio still gets the
                                // message.
                                try
                                {
                                    // The device name, not the id, is needed for the SignalR
                                    // group; when the device is not found its id is used in the
                                    // name and processing goes on.
                                    var hybridDevice = await _collaborationServerConfig.GetHybridDeviceSettings(settings.DeviceId);
                                    if (hybridDevice == null)
                                    {
                                        _logger.Warning("Hybrid device {DeviceId} not found.", settings.DeviceId);
                                    }
                                    var deviceName = hybridDevice?.DeviceName ?? settings.DeviceId;
                                    
                                    var connection = await _collaborationServerConfig.GetHybridDatabaseConnection(
                                                settings.DeviceId, settings.Studio);

                                    // Without a connection this studio is skipped: the message is
                                    // neither saved nor pushed to it.
                                    if (connection == null)
                                    {
                                        _logger.Warning("No database connection configured for device {DeviceId} studio {Studio}. WhatsApp message not saved.",
                                            settings.DeviceId,
                                            settings.Studio);
                                        continue;
                                    }

                                    var connectionString = $"Server={connection.SqlServer};Database={connection.SqlDatabase};User Id={connection.SqlUser};Password={connection.SqlPassword};";
                                    var hybridDb = new HybridDbInterface(connectionString);

                                    // check if chat is a favourite, and set all messages accordingly
                                    var isFavourite = await hybridDb.IsContactFavouriteAsync(clientNumber, toPhone);

                                    // Base record shared by all message types. DateCreated is the
                                    // time of receipt in UTC, not a timestamp from WhatsApp, and
                                    // every incoming message starts as New; IsFavourite copies the
                                    // chat's current flag so the new row matches the rest of the
                                    // chat.
                                    var radioMsg = new RadioWhatsAppMessage
                                    {
                                        DeviceId    = settings.DeviceId,
                                        StudioId    = settings.Studio,
                                        ClientNumber = clientNumber,
                                        ClientName  = fromName,
                                        MessageId   = msg.Id ?? string.Empty,
                                        MessageType = msg.Type ?? string.Empty,
                                        DateCreated = DateTime.UtcNow,
                                        Status      = MessageStatus.New,
                                        IsFavourite = isFavourite
                                    };

                                    // Adds the type-specific fields. Types not listed, and a null
                                    // type, keep only the base fields and are saved with empty
                                    // text.
                                    switch (msg.Type)
                                    {
                                        case "text":
                                            radioMsg.TextMessage = messageText;
                                            break;
                                        
                                        case "audio":
                                            radioMsg.MediaId = msg.Audio?.Id;
                                            radioMsg.MimeType = msg.Audio?.MimeType;
                                            // The media file is downloaded only when an id is
                                            // present; a failed download leaves MediaUrl null but
                                            // the message is still saved. The download runs again
                                            // for each configured studio.
                                            if (!string.IsNullOrEmpty(msg.Audio?.Id))
                                                radioMsg.MediaUrl = await DownloadMediaToDisk(msg.Audio.Id, settings.ApiKey, msg.Audio.MimeType);
                                            break;

                                        case "image":
                                            radioMsg.MediaId = msg.Image?.Id;
                                            radioMsg.Caption = msg.Image?.Caption;
                                            radioMsg.MimeType = msg.Image?.MimeType;
                                            if (!string.IsNullOrEmpty(msg.Image?.Id))
                                                radioMsg.MediaUrl = await DownloadMediaToDisk(msg.Image.Id, settings.ApiKey, msg.Image.MimeType);
                                            break;

                                        case "sticker":
                                            radioMsg.MediaId = msg.Sticker?.Id;
                                            radioMsg.MimeType = msg.Sticker?.MimeType;
                                            if (!string.IsNullOrEmpty(msg.Sticker?.Id))
                                                radioMsg.MediaUrl = await DownloadMediaToDisk(msg.Sticker.Id, settings.ApiKey, msg.Sticker.MimeType);
                                            break;
                                        
                                        case "reaction":
                                            // A reaction is stored as a text message holding only
                                            // the emoji.
                                            radioMsg.TextMessage = msg.Reaction?.Emoji;
                                            break;

                                        case "video":
                                            radioMsg.MediaId = msg.Video?.Id;
                                            radioMsg.MimeType = msg.Video?.MimeType;
                                            radioMsg.Caption = msg.Video?.Caption;
                                            if (!string.IsNullOrEmpty(msg.Video?.Id))
                                                radioMsg.MediaUrl = await DownloadMediaToDisk(msg.Video.Id, settings.ApiKey, msg.Video.MimeType);
                                            break;

                                        case "gif":
                                            // A gif is read from the message's video part, and
                                            // unlike a video its caption is not copied.
                                            radioMsg.MediaId = msg.Video?.Id;
                                            radioMsg.MimeType = msg.Video?.MimeType;
                                            if (!string.IsNullOrEmpty(msg.Video?.Id))
                                                radioMsg.MediaUrl = await DownloadMediaToDisk(msg.Video.Id, settings.ApiKey, msg.Video.MimeType);
                                            break;

                                        case "document":
                                            radioMsg.MediaId = msg.Document?.Id;
                                            radioMsg.MimeType = msg.Document?.MimeType;
                                            // Documents also keep the original file name and the
                                            // caption.
                                            radioMsg.FileName = msg.Document?.Filename;
                                            radioMsg.Caption = msg.Document?.Caption;
                                            if (!string.IsNullOrEmpty(msg.Document?.Id))
                                                radioMsg.MediaUrl = await DownloadMediaToDisk(msg.Document.Id, settings.ApiKey, msg.Document.MimeType);
                                            break;

                                        case "interactive":
                                            // A reply to a call permission request is stored under
                                            // its own message type, with readable text instead of
                                            // the raw interactive payload.
                                            if (msg.Interactive?.Type == "call_permission_reply")
                                            {
                                                var reply = msg.Interactive.CallPermissionReply;
                                                // A missing reply or response counts as "unknown",
                                                // which the else branch below records as declined.
                                                var response = reply?.Response ?? "unknown";
                                                radioMsg.MessageType = "call_permission_reply";
                                                if (response == "accept")
                                                {
                                                    // IsPermanent is compared with true so that a null
                                                    // value counts as not permanent.
                                                    if (reply != null && reply.IsPermanent == true)
                                                    {
                                                        radioMsg.TextMessage = "Call permission permanently granted";
                                                    }
                                                    else if (reply?.ExpirationTimestamp is long ts && ts > 0)
                                                    {
                                                        // The expiry is Unix seconds shown in server local
                                                        // time as dd.MM.yy HH:mm. GetCallPermission parses
                                                        // this exact "granted until" text back with a regex,
                                                        // so the wording and the format must change
                                                        // together.
                                                        radioMsg.TextMessage = 
                                                            $"Call permission granted until {DateTimeOffset.FromUnixTimeSeconds(ts).ToLocalTime():dd.MM.yy HH:mm}";
                                                    }
                                                    else
                                                    {
                                                        // Accepted, but neither permanent nor with a
                                                        // positive expiry.
                                                        radioMsg.TextMessage = "Call permission granted";
                                                    }
                                                }
                                                else
                                                {
                                                    // Every response other than "accept" is stored as
                                                    // declined; GetCallPermission detects a denial by
                                                    // the word "declined" in this text.
                                                    radioMsg.TextMessage = "Call permission declined";
                                                }
                                            }
                                            else
                                            {
                                                // Other interactive messages keep the interactive
                                                // type, with only their sub-type name, or
                                                // "interactive", as text.
                                                radioMsg.TextMessage = msg.Interactive?.Type ?? "interactive";
                                            }
                                            break;
                                    }

                                    // save to database
                                    await hybridDb.SaveWhatsAppMessageAsync(new ThMessage
                                    {
                                        BusinessNumber = toPhone,
                                        ClientNumber   = radioMsg.ClientNumber!,
                                        ClientName     = radioMsg.ClientName,
                                        MessageId      = radioMsg.MessageId,
                                        MessageType    = radioMsg.MessageType,
                                        TextMessage    = radioMsg.TextMessage,
                                        MediaId        = radioMsg.MediaId,
                                        MediaUrl       = radioMsg.MediaUrl,
                                        MimeType       = radioMsg.MimeType,
                                        FileName       = radioMsg.FileName,
                                        Caption        = radioMsg.Caption,
                                        DateCreated    = radioMsg.DateCreated,
                                        IsFavourite     = radioMsg.IsFavourite,
                                        IsNoted         = radioMsg.IsNoted
                                    });

                                    // The row is saved at this point; IsNoted was never set on
                                    // radioMsg, so new rows carry its default value.
                                    _logger.Debug("Message saved to DB | MessageId: {MessageId}", radioMsg.MessageId);

                                    // push instantly via SignalR to usercontrols inside the group
                                    var groupName = StudioHub.GetGroupName(deviceName, settings.Studio);
                                    // The group name pairs the device name with the studio, built
                                    // by the same helper as every other push in this file.
                                    _logger.Debug("Broadcasting to group: {GroupName}", groupName);

                                    // The UI receives the RadioWhatsAppMessage object, not the
                                    // ThMessage saved to the database; the other
                                    // "OnNewWhatsAppMessage" pushes in this file send ThMessage
                                    // objects.
                                    await _hubContext.Clients
                                        .Group(groupName)
                                        .SendAsync("OnNewWhatsAppMessage", settings.Studio, radioMsg);
                                }
                                catch (Exception ex)
                                {
                                    // Logged for this studio only; the loop continues with the
                                    // next configured studio.
                                    _logger.Error(ex, "Failed to save WhatsApp {Type} to database.", msg.Type);
                                }
                            }
                        }

                        // process calls
                        foreach (var call in value.Calls ?? Enumerable.Empty<WebhookCall>())
                        {
                            // 360dialog has used both the real "BUSINESS_INITIATED" and the misspelled
                            // "BUSINESS_INTIATED" for outgoing calls - normalize so no variant is dropped
                            var direction = call.Direction == "BUSINESS_INTIATED" ? "BUSINESS_INITIATED" : call.Direction;

                            // The direction is logged after normalizing, together with the SDP
                            // length rather than its content.
                            _logger.Debug("CALL EVENT: direction={Direction} status={Status} sdpLen={SdpLen} from={From} to={To}",
                                direction,
                                call.Event,
                                call.Session?.Sdp?.Length ?? 0,
                                call.From,
                                call.To);

                            // A missing call id becomes the empty string. The tracking
                            // dictionaries then use that empty key, and LogCallEndedMessageAsync
                            // skips its one-entry guard for it.
                            var callId = call.Id ?? string.Empty;
                            var fromNumber = call.From ?? string.Empty;
                            // An event without a name is handled as "connect".
                            var status = call.Event ?? "connect";
                            var sdp = call.Session?.Sdp ?? string.Empty;
                            var sdpType = call.Session?.SdpType ?? string.Empty;

                            // caller display name from the webhook contacts list, else the cached profile name
                            var callerContact = value.Contacts?.FirstOrDefault(c =>
                                c.WaId == fromNumber || c.WaId == fromNumber.TrimStart('+') || "+" + c.WaId == fromNumber);
                            // The caller is matched by wa_id with or without "+" only; user ids
                            // are not compared for calls.
                            var fromName = callerContact?.Profile?.Name;
                            if (string.IsNullOrEmpty(fromName))
                            {
                                // Falls back to the name cached from an earlier message of the
                                // same number; whatever TryGet yields, a null is turned into the
                                // empty string on the next line.
                                WhatsAppProfileNameCache.TryGet(fromNumber, out fromName);
                            }
                            fromName ??= string.Empty;

                            _logger.Debug("Call event: {Event} from {From} callId {CallId}", status, fromNumber, callId);

                            // There is no per-studio try here: an exception while handling one
                            // studio ends the rest of this payload through the outer catch.
                            foreach (var settings in allSettings)
                            {
                                var hybridDevice = await _collaborationServerConfig.GetHybridDeviceSettings(settings.DeviceId);
                                if (hybridDevice == null)
                                {
                                    _logger.Warning("Hybrid device {DeviceId} not found.", settings.DeviceId);
                                }
                                var deviceName = hybridDevice?.DeviceName ?? settings.DeviceId;
                                var groupName = StudioHub.GetGroupName(deviceName, settings.Studio);

                                // The UI gets the number as the name when no name is known.
                                var callDto = new WhatsAppCallDto
                                {
                                    CallId     = callId,
                                    FromNumber = fromNumber,
                                    FromName   = string.IsNullOrEmpty(fromName) ? fromNumber : fromName,
                                    Status     = status,
                                    Sdp        = sdp,
                                    SdpType    = sdpType,
                                    Timestamp  = DateTime.UtcNow
                                };

                                _logger.Debug("Broadcasting call to group {Group}: {Status} from {From}", groupName, callDto.Status, callDto.FromNumber);
                                // Every call event, inbound or outbound, is first forwarded
                                // unchanged to each studio's group; the branches below then act on
                                // it.
                                await _hubContext.Clients.Group(groupName)
                                    .SendAsync("OnWhatsAppCall", settings.Studio, callDto);

                                // new interaction for our studio
                                if (direction == "BUSINESS_INTIATED" || direction == "BUSINESS_INITIATED")
                                {
                                    // Business-initiated calls: a connect or ACCEPTED event
                                    // carrying SDP is the customer's answer, and a terminate event
                                    // ends the outbound call.
                                    _logger.Debug("BUSINESS_INITIATED event: status={Status} sdp={SdpLen} callId={CallId} to={To}", status, sdp?.Length ?? 0, callId, call.To);

                                    if ((status == "connect" || status == "ACCEPTED") && !string.IsNullOrEmpty(sdp))
                                    {
                                        // Record the actual start time for accurate duration computation later
                                        _callStartTimes.TryAdd(callId, DateTime.UtcNow);
                                        // TryAdd keeps an earlier start time, for example one
                                        // recorded when the ACCEPTED status arrived first; the
                                        // connected flag makes LogCallEndedMessageAsync log a
                                        // voice call.
                                        _connectedCallIds[callId] = true;

                                        var consumerWhatsAppID = call.To ?? "";
                                        // The number is given a "+" prefix before the tool is
                                        // asked for its outbound session, so "436601" becomes
                                        // "+436601".
                                        if (!consumerWhatsAppID.StartsWith("+")) consumerWhatsAppID = "+" + consumerWhatsAppID;

                                        _logger.Debug("Outgoing SDP answer for {CallId} To={To}", callId, consumerWhatsAppID);

                                        if (_collaborationServer.CollaborationTools.TryGetWhatsApp(out var waTools))
                                        {
                                            // No outbound session for the number means the agent
                                            // already hung up. The call is terminated at WhatsApp
                                            // and the loop moves on to the next studio, while the
                                            // start time and connected flag set above stay in
                                            // place.
                                            if (!waTools.HasOutboundSession(consumerWhatsAppID))
                                            {
                                                _logger.Debug("Outgoing WhatsApp call {CallId} answered after agent hang up. Call terminated.", callId);
                                                await SendCallAction(callId, "terminate", null, settings.ApiKey);
                                                continue;
                                            }

                                            // Hands the customer's SDP answer to the tool for that
                                            // number and call.
                                            waTools.SetOutboundAnswer(consumerWhatsAppID, callId, sdp);

                                            // Tell the UI the customer picked up so it can answer the
                                            // PBX and show the hangup button
                                            await _hubContext.Clients.Group(groupName)
                                                .SendAsync("OnWhatsAppOutboundAnswered", settings.Studio, new
                                                {
                                                    ClientNumber = consumerWhatsAppID,
                                                    CallId = callId
                                                });
                                        }
                                    }
                                    else if (status == "terminate" || status == "terminated")
                                    {
                                        // An outbound call has ended. The tool drops it, the UI is
                                        // told, and one chat entry is logged as outgoing with the
                                        // terminate event, so WhatsApp's reported duration and
                                        // status are used.
                                        if (_collaborationServer.CollaborationTools.TryGetWhatsApp(out var waTools))
                                        {
                                            waTools.TerminateCall(callId);
                                        }

                                        await _hubContext.Clients.Group(groupName)
                                            .SendAsync("OnWhatsAppCall", settings.Studio, new WhatsAppCallDto
                                            {
                                                CallId = callId,
                                                Status = "terminate",
                                                Timestamp = DateTime.UtcNow
                                            });

                                        var consumerNumOut = call.To ?? "";
                                        if (!consumerNumOut.StartsWith("+")) consumerNumOut = "+" + consumerNumOut;
                                        // Logged with an empty client name; the number is
                                        // "+"-prefixed here and normalized again inside
                                        // LogCallEndedMessageAsync.
                                        await LogCallEndedMessageAsync(settings, callId, consumerNumOut, string.Empty, groupName, true, call);
                                    }
                                }
                                else
                                {
                                    // Inbound calls: only a connect event with an SDP offer starts
                                    // PBX handling; a connect without SDP is only forwarded to the
                                    // UI.
                                    if ((status == "connect") && !string.IsNullOrEmpty(sdp))
                                    {
                                        // A second studio in this loop finds the call id already
                                        // claimed in HandleWhatsAppCall and returns early, unless
                                        // the first start failed and released the id.
                                        await HandleWhatsAppCall(callId, sdp, fromNumber, fromName, deviceName, settings.Studio, settings.ApiKey);
                                    }
                                    else if (status == "terminate" || status == "terminated")
                                    {
                                        // An inbound call has ended. The tool drops it, the
                                        // handlers attached in HandleWhatsAppCall are detached,
                                        // one chat entry is logged as incoming, and the UI is
                                        // told.
                                        if (_collaborationServer.CollaborationTools.TryGetWhatsApp(out var waTools))
                                        {
                                            waTools.TerminateCall(callId);
                                        }

                                        // TryRemove hands the stored cleanup to only one caller,
                                        // which then runs it.
                                        if (_callCleanups.TryRemove(callId, out var cleanupHandlers)) cleanupHandlers();
                                        // Inbound entries carry the caller's name and are saved as
                                        // not replied.
                                        await LogCallEndedMessageAsync(settings, callId, fromNumber, fromName, groupName, false, call);

                                        await _hubContext.Clients.Group(groupName)
                                            .SendAsync("OnWhatsAppCall", settings.Studio, new WhatsAppCallDto
                                            {
                                                CallId = callId,
                                                Status = "terminate",
                                                Timestamp = DateTime.UtcNow
                                            });
                                    }
                                }
                            }
                        }

                        // call statuses: ACCEPTED marks an outgoing call as connected,
                        // REJECTED ends it (declined if it had not connected yet).
                        var statuses = value.Statuses ?? Enumerable.Empty<WebhookCallStatus>();
                        // Call statuses belong to outgoing calls; only ACCEPTED and REJECTED have
                        // an effect, every other status is just logged.
                        foreach (var cs in statuses)
                        {
                            var callId = cs.Id ?? string.Empty;
                            var csStatus = cs.Status ?? string.Empty;
                            var csRecipient = cs.RecipientId ?? string.Empty;
                            var csRecipientUserId = cs.RecipientUserId ?? string.Empty;

                            _logger.Debug("Call status: {Status} callId={CallId} recipient={Recipient} recipientBsuid={RecipientBsuid}",
                                csStatus,
                                callId,
                                csRecipient,
                                csRecipientUserId);

                            if (csStatus == "ACCEPTED")
                            {
                                // the consumer picked up the outgoing call - answer the PBX now
                                _logger.Debug("Customer ACCEPTED outgoing call — answering PBX now");

                                // The connect webhook can be delayed; record the pickup as start time
                                // so the call is not later logged as a missed call, and remember that
                                // this call really connected.
                                _callStartTimes.TryAdd(callId, DateTime.UtcNow);
                                // After ACCEPTED, a later REJECTED for this call is logged as an
                                // ended call, not a decline, because the start time and connected
                                // flag are now present; any earlier decline mark is removed.
                                _connectedCallIds[callId] = true;
                                _rejectedCallIds.TryRemove(callId, out _);

                                if (_collaborationServer.CollaborationTools.TryGetWhatsApp(out var waTools))
                                {
                                    waTools.NotifyOutboundAccepted(csRecipient, callId);
                                }
                                // No SignalR push happens for ACCEPTED in this loop.
                                continue;
                            }

                            if (csStatus != "REJECTED")
                            {
                                continue;
                            }

                            // Track rejected calls if call hasn't connected yet.
                            if (_callStartTimes.ContainsKey(callId) || _connectedCallIds.ContainsKey(callId))
                            {
                                // With a start time or connected flag the customer hung up after
                                // talking, and LogCallEndedMessageAsync writes a voice call entry;
                                // otherwise the call is marked as declined and becomes "Rejected
                                // Call".
                                _logger.Debug("WhatsApp call {CallId} to {Number} ended by the customer after connect.", callId, csRecipient);
                            }
                            else
                            {
                                _logger.Debug("WhatsApp call {CallId} to {Number} declined.", callId, csRecipient);
                                _rejectedCallIds[callId] = true;
                            }

                            // The tool drops the call once, before the per-studio loop.
                            if (_collaborationServer.CollaborationTools.TryGetWhatsApp(out var waToolsCS))
                            {
                                waToolsCS.TerminateCall(callId);
                            }

                            var consumerNum = csRecipient;
                            // A non-empty recipient gets a "+" prefix; an empty one stays empty.
                            if (!string.IsNullOrEmpty(consumerNum) && !consumerNum.StartsWith("+")) consumerNum = "+" + consumerNum;

                            // Every studio's UI is told the call ended, and
                            // LogCallEndedMessageAsync is asked to log it; its call-id guard lets
                            // only the first request write an entry.
                            foreach (var settings in allSettings)
                            {
                                var hybridDevice = await _collaborationServerConfig.GetHybridDeviceSettings(settings.DeviceId);
                                if (hybridDevice == null)
                                {
                                    _logger.Warning("Hybrid device {DeviceId} not found.", settings.DeviceId);
                                }
                                var deviceName = hybridDevice?.DeviceName ?? settings.DeviceId;

                                var groupName = StudioHub.GetGroupName(deviceName, settings.Studio);

                                await _hubContext.Clients.Group(groupName)
                                    .SendAsync("OnWhatsAppCall", settings.Studio, new WhatsAppCallDto
                                    {
                                        CallId = callId,
                                        Status = "terminate",
                                        Timestamp = DateTime.UtcNow
                                    });

                                // No terminate event is passed, so the duration comes from the
                                // locally recorded start time.
                                await LogCallEndedMessageAsync(settings, callId, consumerNum, string.Empty, groupName, true, null);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // This log entry is the only trace of a background failure; the remaining entries
                // of the payload are not processed.
                _logger.Error(ex, "Failed to process WhatsApp webhook (type {Object}, {Count} entries).",
                    payload?.Object, payload?.Entry?.Count ?? 0);
            }
        }

        // ================================================================
        // POST /whatsapp/send?deviceId=xxx
        // Sends a WhatsApp message. Save reply to database when studio it was sent from.
        // ================================================================
        [HttpPost("send")]
        public async Task<IActionResult> Send(
            [FromQuery] string deviceId,
            [FromQuery] int studio,
            [FromBody] SendMessageRequest request)
        {
            if (IsBlockedFromPublicUrl("/whatsapp/send")) { return Unauthorized(); }

            try
            {
                // accept either a HybridDevices GUID or a device name
                var hybridDeviceId = deviceId;
                if (!Guid.TryParse(deviceId, out _))
                {
                    hybridDeviceId = await _collaborationServerConfig.GetHybridDeviceIdFromDeviceName(deviceId);
                }

                // Sending needs the API key of this device and studio; without it the request ends
                // with 400.
                var config = await _collaborationServerConfig.GetWhatsAppSettings(hybridDeviceId, studio);

                if (config == null || string.IsNullOrEmpty(config.ApiKey))
                {
                    return BadRequest(new { Success = false, Message = "WhatsApp not configured." });
                }

                // Used only for the database lookups of the call permission checks.
                var businessNumberForWindowCheck = NormalizePhone(config.WhatsAppNumber);

                object payload;
                // The type is compared ignoring case, so "Call_Permission_Request" takes this
                // branch too.
                if (string.Equals(request.Type, "call_permission_request", StringComparison.OrdinalIgnoreCase))
                {
                    // A call permission request is an interactive Call-to-Action message, also used
                    // OUTSIDE the 24h customer service window (there it must use the approved
                    // call_permission_request template). WhatsApp allows max one request per 24h and
                    // two per 7 days - enforced over actual calls instead: every completed call
                    // (entry with TextMessage "Voice Call •…", from either direction) resets the
                    // limit, and the DB call history survives restarts.
                    DateTime? lastInbound = null;
                    // Stays null without a database connection or when connecting fails, which
                    // also skips the limit check below.
                    HybridDbInterface? windowCheckDb = null;
                    // Any failure here leaves lastInbound null, so the request is sent as a
                    // template.
                    try
                    {
                        var connection = await _collaborationServerConfig.GetHybridDatabaseConnection(hybridDeviceId, studio);
                        if (connection != null)
                        {
                            var connectionString = $"Server={connection.SqlServer};Database={connection.SqlDatabase};User Id={connection.SqlUser};Password={connection.SqlPassword};";
                            windowCheckDb = new HybridDbInterface(connectionString);
                            lastInbound = await windowCheckDb.GetLastInboundMessageTimeAsync(request.To, businessNumberForWindowCheck);
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.Debug(ex, "Unable to check 24h session window of {To}.", request.To);
                    }

                    // Worked example: requests 30 h and 50 h ago with no connected call give two
                    // requests this week, so the week limit blocks. If a call connected 40 h ago,
                    // only the 30 h request counts: one request, older than 24 h, so the send goes
                    // ahead.
                    if (windowCheckDb != null)
                    {
                        try
                        {
                            var lastConnectedCall = await windowCheckDb.GetLastConnectedCallTimeAsync(request.To, businessNumberForWindowCheck);
                            // The week limit looks at requests from the last seven days.
                            var since = DateTime.UtcNow.AddDays(-7);
                            var requestsThisWeek = await windowCheckDb.GetCallPermissionRequestTimesSinceAsync(request.To, businessNumberForWindowCheck, since);

                            // only requests after the last completed call count (lower limit resets on calls)
                            if (lastConnectedCall != null)
                            {
                                // Drops requests made before the last connected call.
                                requestsThisWeek = requestsThisWeek.Where(t => t > lastConnectedCall.Value).ToList();
                            }

                            // Day limit: any counted request less than 24 hours old.
                            bool hitDayLimit = requestsThisWeek.Any(t => DateTime.UtcNow - t < TimeSpan.FromHours(24));
                            // Week limit: two or more counted requests.
                            bool hitWeekLimit = requestsThisWeek.Count >= 2;

                            if (hitDayLimit || hitWeekLimit)
                            {
                                _logger.Information("Call permission request to {To} blocked. Maximum limit reached.", request.To);
                                // A blocked send ends with 400, and nothing goes to WhatsApp.
                                return BadRequest(new { Success = false, Message = "Call permission request limit reached — WhatsApp allows at most one request per 24 hours and two per 7 days per contact. This resets once a call actually connects." });
                            }
                        }
                        catch (Exception ex)
                        {
                            // A failing limit check does not block the send.
                            _logger.Debug(ex, "Unable to check call permission request limit of {To}.", request.To);
                        }
                    }

                    // The Call-to-Action is a session message - only usable within 24h of the last
                    // inbound message. Outside the window it must go as an approved template
                    // (otherwise 131047 "Message failed to send because more than 24 hours have passed
                    // since the customer last replied to this number").
                    if (lastInbound != null && DateTime.UtcNow - lastInbound.Value <= TimeSpan.FromHours(24))
                    {
                        // Inside the window, 24 hours or less since the last inbound message, the
                        // interactive call permission request is sent.
                        payload = new
                        {
                        messaging_product = "whatsapp",
                        recipient_type = "individual",
                        to = request.To,
                        type = "interactive",
                        interactive = new 
                        { 
                            type = "call_permission_request",
                                body = new { text = "Would you like us to call you on air?" },
                                action = new { name = "call_permission_request" }
                            }
                        };
                    }
                    else
                    {
                        // Outside the 24h session window - WhatsApp only allows call-permission
                        // requests as an APPROVED template in the agent's preferred language
                        // (configurable; the language must match the approved template, e.g. "en_US" or "de")
                        var tplName = !string.IsNullOrEmpty(config.CallPermissionTemplateName)
                            ? config.CallPermissionTemplateName
                            : "test_template_garvidex";
                        // The language falls back only when null: an empty configured language is
                        // sent as empty, while an empty template name does fall back.
                        var tplLanguage = config.CallPermissionTemplateLanguage ?? "en_US";
                        _logger.Debug("Call permission request outside 24h session window for {To} — using template '{Template}' ({Language})",
                            request.To, tplName, tplLanguage);

                        // Template messages are sent without a recipient_type field.
                        payload = new
                        {
                            messaging_product = "whatsapp",
                            to = request.To,
                            type = "template",
                            template = new
                            {
                                name = tplName,
                                language = new { code = tplLanguage }
                        }
                    };
                }
                }
                else if (request.Type?.ToLower() == "reply")
                {
                    // A reply uses the same plain text payload as the default branch; it differs
                    // only in being saved to the database after a successful send.
                    payload = new
                    {
                        messaging_product = "whatsapp",
                        recipient_type = "individual",
                        to = request.To,
                        type = "text",
                        text = new { preview_url = false, body = request.Message }
                    };
                }
                else
                {
                    // default to sending plain text (for regular messages and replies)
                    payload = new
                    {
                        messaging_product = "whatsapp",
                        recipient_type = "individual",
                        to = request.To,
                        type = "text",
                        text = new { preview_url = false, body = request.Message }
                    };
                }

                // All three payload kinds go to the same messages endpoint with this studio's API
                // key.
                var response = await Send360DialogRequestAsync(
                    config.ApiKey,
                    HttpMethod.Post,
                    _waApi.Url("messages"),
                    new StringContent(
                        JsonSerializer.Serialize(payload),
                        Encoding.UTF8,
                        "application/json"));

                // The body is read in every case and returned to the caller.
                var content = await response.Content.ReadAsStringAsync();

                // 360dialog replies with 4xx/5xx and an error body instead of throwing,
                // so a failed delivery has to be checked on the status code.
                if (!response.IsSuccessStatusCode)
                {
                    _logger.Warning("WhatsApp rejected {Type} to {To}. {Status} {Content}", request.Type, request.To, response.StatusCode, content);
                }
                else
                {
                    _logger.Debug("WhatsApp {Type} sent to {To}.", request.Type, request.To);

                    _logger.Debug("WhatsApp API response for {Type} to {To}: {Status} {Content}",
                        request.Type,
                        request.To,
                        response.StatusCode,
                        content);
                }

                // save reply or call-permission request to database so it 
                // instantly appears in the chat window
                var requestType = request.Type?.ToLower();
                
                // Only successful replies and call permission requests are saved; plain messages
                // and failed sends leave no row. The type was lower-cased above, so mixed-case
                // types match too.
                if (response.IsSuccessStatusCode && (requestType == "reply" || requestType == "call_permission_request"))
                {
                    try
                    {
                        var connection = await _collaborationServerConfig.GetHybridDatabaseConnection(hybridDeviceId, studio);
                        if (connection != null)
                        {
                            var connectionString = $"Server={connection.SqlServer};Database={connection.SqlDatabase};User Id={connection.SqlUser};Password={connection.SqlPassword};";
                            var hybridDb = new HybridDbInterface(connectionString);
                            
                            // Same normalized business number as used for the limit check.
                            var toPhone = NormalizePhone(config.WhatsAppNumber);

                            if (requestType == "reply")
                            {
                                // The reply row is saved against the message it answers, with the
                                // device id as sent by the caller.
                                await hybridDb.SaveWhatsAppReplyAsync(
                                    request.ReplyToMessageId,
                                    request.Message,
                                    deviceId,
                                    request.To,
                                    toPhone);

                                _logger.Debug("Reply saved to DB for MessageId: {MessageId}", request.ReplyToMessageId);
                            }
                            else
                            {
                                // The request gets a new GUID as its message id and is marked
                                // Replied, the same flag that marks outgoing call entries.
                                var callPermissionMessage = new ThMessage
                                {
                                    MessageId = Guid.NewGuid().ToString(),
                                    BusinessNumber = toPhone,
                                    ClientNumber = request.To,
                                    MessageType = "call_permission_request",
                                    TextMessage = "Requested permission to call on air",
                                    Replied = true,
                                    DateCreated = DateTime.UtcNow
                                };

                                // Saved first, then pushed, so a push failure still leaves the row
                                // in the database.
                                await hybridDb.SaveWhatsAppMessageAsync(callPermissionMessage);

                                // push to UI via SignalR
                                var hybridDevice = await _collaborationServerConfig.GetHybridDeviceSettings(hybridDeviceId);
                                // Falls back to the hybrid device id when the device is not found.
                                var deviceName = hybridDevice?.DeviceName ?? hybridDeviceId;
                                await _hubContext.Clients.Group(StudioHub.GetGroupName(deviceName, studio))
                                    .SendAsync("OnNewWhatsAppMessage", studio, callPermissionMessage);
                                
                                _logger.Debug("Call permission request sent to {To}.", request.To);
                        }
                    }
                }
                    catch (Exception ex)
                    {
                        // A database failure after a successful send is only logged; the response
                        // still reports the send as successful.
                        _logger.Error(ex, "Failed to save WhatsApp {Type} to database.", request.Type);
                    }
                }

                // HTTP 200 even when WhatsApp rejected the message: Success, StatusCode and the
                // raw content carry the real outcome.
                return Ok(new { Success = response.IsSuccessStatusCode, StatusCode = (int)response.StatusCode, Content = content });
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Failed to send WhatsApp message to {To}.", request.To);
                return StatusCode(500, new
                {
                    Success = false,
                    Message = ex.Message
                });
            }
        }

        // ================================================================
        // GET /whatsapp/calling/permission?deviceId=xxx&studio=1&clientNumber=+43...
        // Retrieves call permissions for a single user.
        // Also returns call-permission request history - 360dialog's permission info only shows
        // whether a callback window is currently open, not whether the contact was asked before.
        // ================================================================
        private class CallPermissionAction
        {
            /// <summary>
            /// Name of a permission action as reported by WhatsApp, such as start_call.
            /// </summary>
            public string action_name { get; set; }
            /// <summary>
            /// True only when the API reported a JSON true, or when ApplyRecentContactOverride
            /// forced start_call.
            /// </summary>
            public bool can_perform_action { get; set; }
        }

        /// <summary>
        /// Permission state returned to the UI; NormalizePermission fills it from the API response.
        /// </summary>
        private class CallPermissionInfo
        {
            /// <summary>
            /// The API's status string, or "no_permission" when it is absent or not a string.
            /// </summary>
            public string status { get; set; }
            /// <summary>
            /// Expiry as Unix seconds; null when the API sends none or a value that is not a whole
            /// number fitting a long.
            /// </summary>
            public long? expiration_time { get; set; }
        }

        [HttpGet("calling/permission")]
        public async Task<IActionResult> GetCallPermission(
            [FromQuery] string deviceId,
            [FromQuery] int studio,
            [FromQuery] string clientNumber)
        {
            if (IsBlockedFromPublicUrl("/whatsapp/calling/permission")) { return Unauthorized(); }

            try
            {
                var hybridDeviceId = deviceId;
                if (!Guid.TryParse(deviceId, out _))
                {
                    hybridDeviceId = await _collaborationServerConfig.GetHybridDeviceIdFromDeviceName(deviceId);
                }

                var config = await _collaborationServerConfig.GetWhatsAppSettings(hybridDeviceId, studio);

                if (config == null || string.IsNullOrEmpty(config.ApiKey))
                {
                    return BadRequest(new { Success = false, Message = "WhatsApp not configured." });
                }

                // Normalized number without "+", used both for the database history and in the API
                // path.
                var consumerWhatsAppID = NormalizePhone(clientNumber);

                // 360dialog only knows the current callback window - derive request history ourselves
                string requestHistoryStatus = "not_requested";
                // Stays null unless a grant with an expiry is found in the history or reported by
                // the API.
                string lastGrantedUntil = null;

                // DB-based fallback for callback availability: the customer was in contact within the last 24h.
                bool recentCustomerContact = false;

                // History and recent contact come from the database; any failure keeps the
                // defaults: not_requested, no grant date and no recent contact.
                try
                {
                    var connection = await _collaborationServerConfig.GetHybridDatabaseConnection(hybridDeviceId, studio);
                    if (connection != null)
                    {
                        var connectionString = $"Server={connection.SqlServer};Database={connection.SqlDatabase};User Id={connection.SqlUser};Password={connection.SqlPassword};";
                        var hybridDb = new HybridDbInterface(connectionString);
                        var businessNumberForHistory = NormalizePhone(config.WhatsAppNumber);

                        var lastInboundTime = await hybridDb.GetLastCustomerContactTimeAsync(consumerWhatsAppID, businessNumberForHistory);
                        // Recent means 24 hours or less since the last customer contact.
                        recentCustomerContact = lastInboundTime != null && DateTime.UtcNow - lastInboundTime.Value <= TimeSpan.FromHours(24);

                        var lastRequestTime = await hybridDb.GetLastCallPermissionRequestTimeAsync(consumerWhatsAppID, businessNumberForHistory);
                        // only the latest call-permission reply determines the current status -
                        // a newer request pushes an older grant/denial out of the way
                        var lastReply = await hybridDb.GetLastCallPermissionReplyAsync(consumerWhatsAppID, businessNumberForHistory);

                        // Whichever of the last request and the last reply is newer decides: a
                        // request at 10:00 with a reply at 09:00 gives "requested", and a reply at
                        // 11:00 gives the reply's status. Equal times count as the reply.
                        bool latestIsRequest = lastRequestTime != null && (lastReply == null || lastRequestTime.Value > lastReply.DateCreated);
                        bool latestIsReply = lastReply != null && (lastRequestTime == null || lastReply.DateCreated >= lastRequestTime.Value);

                        if (latestIsRequest)
                        {
                            requestHistoryStatus = "requested";
                        }
                        else if (latestIsReply)
                        {
                            // A reply whose text contains "declined" gives "declined"; a granted
                            // reply gives "not_requested", since no request is pending.
                            var isDeclined = lastReply.TextMessage?.IndexOf("declined", StringComparison.OrdinalIgnoreCase) >= 0;
                            requestHistoryStatus = isDeclined ? "declined" : "not_requested";
                        }

                        // expiration of a grant is stored in the reply text ("... until dd.MM.yy HH:mm")
                        if (lastReply?.TextMessage != null && lastReply.TextMessage.IndexOf("declined", StringComparison.OrdinalIgnoreCase) < 0)
                        {
                            // Reads the expiry back from the text written when the reply was
                            // received; a permanent grant has no "until" and leaves the date null.
                            var match = Regex.Match(lastReply.TextMessage, @"granted until (\d{2}\.\d{2}\.\d{2} \d{2}:\d{2})");
                            if (match.Success)
                        {
                                lastGrantedUntil = match.Groups[1].Value;
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    _logger.Debug(ex, "Unable to get call permission history of {ClientNumber}.", clientNumber);
                }
                
                // Asks WhatsApp for the current permission of the normalized number.
                var response = await Send360DialogRequestAsync(
                    config.ApiKey,
                    HttpMethod.Get,
                    _waApi.Url($"calling/permissions/{consumerWhatsAppID}"),
                    null);

                var content = await response.Content.ReadAsStringAsync();

                // A rejected API call still answers Success true with "no_permission". start_call
                // is added only through the recent contact override, and CallbackAvailable is
                // false because the list started empty.
                if (!response.IsSuccessStatusCode)
                {
                    _logger.Debug("WhatsApp rejected call permission request of {ClientNumber}. {Status} {Content}", clientNumber, response.StatusCode, content);
                    var fallbackActions = new List<CallPermissionAction>();
                    bool fallbackOverride = ApplyRecentContactOverride(fallbackActions, recentCustomerContact);
                    return Ok(new
                    {
                        Success = true,
                        Permission = new CallPermissionInfo { status = "no_permission" },
                        Actions = fallbackActions,
                        RequestHistory = requestHistoryStatus,
                        LastGrantedUntil = lastGrantedUntil,
                        RecentCustomerContact = recentCustomerContact,
                        CallbackAvailable = fallbackOverride
                    });
                }

                // Debug actual structure coming back from API for exact property checking
                _logger.Debug("GetCallPermission raw response for {ClientNumber}: {Content}", clientNumber, content);

                // Content that is not valid JSON throws here and becomes a 500.
                var jsonDoc = JsonSerializer.Deserialize<JsonElement>(content);

                // A missing actions property gives an empty list.
                var actions = jsonDoc.TryGetProperty("actions", out var actionsProp)
                    ? NormalizeActions(actionsProp)
                    : new List<CallPermissionAction>();

                // WhatsApp limits call-permission requests (max one per 24h and two per 7 days per
                // contact). The session window stays open for ~24h after the contact's last inbound
                // message, so start_call usually stays possible then even beyond the 7-day limit -
                // show the action optimistically whenever the contact recently wrote in.
                bool callbackAvailable = ApplyRecentContactOverride(actions, recentCustomerContact);

                // A missing permission property is treated as no permission.
                var permission = jsonDoc.TryGetProperty("permission", out var permissionProp)
                    ? NormalizePermission(permissionProp)
                    : new CallPermissionInfo { status = "no_permission" };

                // once the callback window is open, keep the grant visible too
                if (permission.status == "temporary" && permission.expiration_time is > 0)
                {
                    // A temporary permission with a positive expiry replaces the history-derived
                    // date, formatted the same way.
                    lastGrantedUntil = $"{DateTimeOffset.FromUnixTimeSeconds((long)permission.expiration_time).ToLocalTime():dd.MM.yy HH:mm}";
                }

                // Actions may contain the optimistic start_call, while CallbackAvailable keeps
                // what WhatsApp itself reported for it.
                return Ok(new
                {
                    Success = true,
                    Permission = permission,
                    Actions = actions,
                    RequestHistory = requestHistoryStatus,
                    LastGrantedUntil = lastGrantedUntil,
                    RecentCustomerContact = recentCustomerContact,
                    CallbackAvailable = callbackAvailable
                });
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Failed to get WhatsApp call permission of {ClientNumber}.", clientNumber);
                return StatusCode(StatusCodes.Status500InternalServerError, new { Success = false, Message = ex.Message });
            }
        }

        // ================================================================
        // POST /whatsapp/calling/enable
        // Enables WhatsApp calling features for a specific company/studio.
        // ================================================================
        [HttpPost("calling/enable")]
        public async Task<IActionResult> EnableCalling(
            [FromQuery] string deviceId,
            [FromQuery] int studio,
            [FromBody] CallingSettingsRequest request)
        {
            if (IsBlockedFromPublicUrl("/whatsapp/calling/enable")) { return Unauthorized(); }

            try
            {
                var hybridDeviceId = deviceId;
                if (!Guid.TryParse(deviceId, out _))
                {
                    hybridDeviceId = await _collaborationServerConfig.GetHybridDeviceIdFromDeviceName(deviceId);
                }

                var config = await _collaborationServerConfig.GetWhatsAppSettings(hybridDeviceId, studio);

                if (config == null || string.IsNullOrEmpty(config.ApiKey))
                {
                    return BadRequest(new { Success = false, Message = "WhatsApp not configured." });
                }

                // Only the calling status follows the request; icon visibility and callback
                // permission are sent with the same fixed values when disabling too.
                var payload = new
                {
                    calling = new
                    {
                        status = request.Enabled ? "ENABLED" : "DISABLED",
                        call_icon_visibility = "DEFAULT",
                        callback_permission_status = "ENABLED"
                    }
                };

                // Posted to the calling settings endpoint with this studio's API key.
                var response = await Send360DialogRequestAsync(
                    config.ApiKey,
                    HttpMethod.Post,
                    _waApi.Url("calling/settings"),
                    new StringContent(
                        JsonSerializer.Serialize(payload),
                        Encoding.UTF8,
                        "application/json"));

                var content = await response.Content.ReadAsStringAsync();

                if (!response.IsSuccessStatusCode)
                {
                    _logger.Warning("WhatsApp rejected request to {Action} calling for device {DeviceId} studio {Studio}. {Status} {Content}", request.Enabled ? "enable" : "disable", hybridDeviceId, studio, response.StatusCode, content);
                }
                else
                {
                    _logger.Information("WhatsApp calling {Action} for device {DeviceId} studio {Studio}.",
                        request.Enabled ? "enabled" : "disabled", hybridDeviceId, studio);
                }

                // As in Send, the outcome at WhatsApp is in the body; the HTTP status is 200
                // either way.
                return Ok(new
                {
                    Success = response.IsSuccessStatusCode,
                    StatusCode = (int)response.StatusCode,
                    Content = content
                });
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Failed to {Action} WhatsApp calling for device {DeviceId} studio {Studio}.", request.Enabled ? "enable" : "disable", deviceId, studio);
                return StatusCode(StatusCodes.Status500InternalServerError, new
                {
                    Success = false,
                    Message = ex.Message
                });
            }
        }

        // ================================================================
        // PUT /whatsapp/messages/read?deviceId=xxx&studio=1&clientNumber=+43...
        // Sets isRead = true for all unread messages of a contact within the studio.
        // ================================================================
        [HttpPut("messages/read")]
        public async Task<IActionResult> MarkAsRead(
            [FromQuery] string deviceId,
            [FromQuery] int studio,
            [FromQuery] string clientNumber)
        {
            if (IsBlockedFromPublicUrl("/whatsapp/messages/read")) { return Unauthorized(); }

            try
            {
                // accept either a human device name or a GUID for device
                var hybridDeviceId = deviceId;
                if (!Guid.TryParse(deviceId, out _))
                {
                    hybridDeviceId = await _collaborationServerConfig.GetHybridDeviceIdFromDeviceName(deviceId);
                }

                // get the WhatsApp business number for this device + studio combo
                var whatsAppSettings = await _collaborationServerConfig.GetWhatsAppSettings(hybridDeviceId, studio);
                var businessNumber = NormalizePhone(whatsAppSettings?.WhatsAppNumber);

                if (string.IsNullOrEmpty(businessNumber))
                {
                    // A missing number or connection gets a 200 with an empty body, without the
                    // Success field of the normal reply.
                    return Ok();
                }

                var connection = await _collaborationServerConfig.GetHybridDatabaseConnection(hybridDeviceId, studio);
                if (connection == null)
                {
                    return Ok();
                }

                var connectionString = $"Server={connection.SqlServer};Database={connection.SqlDatabase};User Id={connection.SqlUser};Password={connection.SqlPassword};";
                var hybridDb         = new HybridDbInterface(connectionString);

                // The update covers every unread message of this contact under the studio's
                // business number.
                await hybridDb.MarkWhatsAppMessagesAsReadAsync(clientNumber, businessNumber);

                return Ok(new { Success = true });
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Failed to mark WhatsApp messages of contact {ClientNumber} as read for device {DeviceId} studio {Studio}.", clientNumber, deviceId, studio);
                return StatusCode(StatusCodes.Status500InternalServerError, new { Success = false, Message = ex.Message });
            }
        }

        // ================================================================
        // PUT /whatsapp/contact/favourite?deviceId=xxx&studio=1&clientNumber=+43...&value=true
        // Flags (or unflags) a chat as favourite. The DB sets the flag on every
        // message of the contact within the studio.
        // ================================================================
        [HttpPut("contact/favourite")]
        public async Task<IActionResult> SetContactFavourite(
            [FromQuery] string deviceId,
            [FromQuery] int studio,
            [FromQuery] string clientNumber,
            [FromQuery] bool value)
        {
            if (IsBlockedFromPublicUrl("/whatsapp/contact/favourite")) { return Unauthorized(); }

            try
            {
                var hybridDeviceId = deviceId;
                if (!Guid.TryParse(deviceId, out _))
                {
                    hybridDeviceId = await _collaborationServerConfig.GetHybridDeviceIdFromDeviceName(deviceId);
                }

                var whatsAppSettings = await _collaborationServerConfig.GetWhatsAppSettings(hybridDeviceId, studio);
                var businessNumber = NormalizePhone(whatsAppSettings?.WhatsAppNumber);

                if (string.IsNullOrEmpty(businessNumber))
                {
                    // As in MarkAsRead, an unconfigured studio gets a 200 with an empty body.
                    return Ok();
                }

                var connection = await _collaborationServerConfig.GetHybridDatabaseConnection(hybridDeviceId, studio);
                if (connection == null)
                {
                    return Ok();
                }

                var connectionString = $"Server={connection.SqlServer};Database={connection.SqlDatabase};User Id={connection.SqlUser};Password={connection.SqlPassword};";
                var hybridDb         = new HybridDbInterface(connectionString);

                // value true sets the flag and false clears it, for the whole chat of the contact.
                await hybridDb.SetContactFavouriteAsync(clientNumber, businessNumber, value);

                return Ok(new { Success = true });
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Failed to mark {ClientNumber} as {Favourite} for device {DeviceId} studio {Studio}.", clientNumber, value ? "favourite" : "not favourite", deviceId, studio);
                return StatusCode(StatusCodes.Status500InternalServerError, new { Success = false, Message = ex.Message });
            }
        }

        // ================================================================
        // PUT /whatsapp/messages/noted?deviceId=xxx&studio=1&messageId=xxx&value=true
        // Stamps one message as noted (or unstamps it). The whole chat list is
        // reloaded afterwards, so the note marker travels with its own message.
        // ================================================================
        [HttpPut("messages/noted")]
        public async Task<IActionResult> SetMessageNoted(
            [FromQuery] string deviceId,
            [FromQuery] int studio,
            [FromQuery] string messageId,
            [FromQuery] bool value)
        {
            if (IsBlockedFromPublicUrl("/whatsapp/messages/noted")) { return Unauthorized(); }

            try
            {
                var hybridDeviceId = deviceId;
                if (!Guid.TryParse(deviceId, out _))
                {
                    hybridDeviceId = await _collaborationServerConfig.GetHybridDeviceIdFromDeviceName(deviceId);
                }

                // No business number is needed; the message id alone selects the row.
                var connection = await _collaborationServerConfig.GetHybridDatabaseConnection(hybridDeviceId, studio);
                if (connection == null)
                {
                    return Ok();
                }

                var connectionString = $"Server={connection.SqlServer};Database={connection.SqlDatabase};User Id={connection.SqlUser};Password={connection.SqlPassword};";
                var hybridDb         = new HybridDbInterface(connectionString);

                // Only the single message with this id is changed.
                await hybridDb.SetMessageNotedAsync(messageId, value);

                return Ok(new { Success = true });
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Failed to mark WhatsApp message {MessageId} as {Noted}.", messageId, value ? "noted" : "not noted");
                return StatusCode(StatusCodes.Status500InternalServerError, new { Success = false, Message = ex.Message });
            }
        }

        // ================================================================
        // POST /whatsapp/calling/action?deviceId=xxx&studio=1
        // Answers or hangs up calls.
        // ================================================================
        [HttpPost("calling/action")]
        public async Task<IActionResult> CallAction(
            [FromQuery] string deviceId,
            [FromQuery] int studio,
            [FromBody] CallActionRequest request)
        {
            if (IsBlockedFromPublicUrl("/whatsapp/calling/action")) { return Unauthorized(); }

            try
            {
                var hybridDeviceId = deviceId;
                if (!Guid.TryParse(deviceId, out _))
                {
                    hybridDeviceId = await _collaborationServerConfig.GetHybridDeviceIdFromDeviceName(deviceId);
                }

                var config = await _collaborationServerConfig.GetWhatsAppSettings(hybridDeviceId, studio);

                if (config == null || string.IsNullOrEmpty(config.ApiKey))
                {
                    return BadRequest(new { Success = false, Message = "WhatsApp not configured." });
                }

                // The session part is sent only when the request carries SDP, and its type comes
                // from the request.
                object payload = string.IsNullOrEmpty(request.Sdp)
                    ? (object)new { messaging_product = "whatsapp", call_id = request.CallId, action = request.Action }
                    : (object)new { messaging_product = "whatsapp", call_id = request.CallId, action = request.Action, session = new { sdp_type = request.SdpType, sdp = request.Sdp } };

                var response = await Send360DialogRequestAsync(
                    config.ApiKey,
                    HttpMethod.Post,
                    _waApi.Url("calling/calls"),
                    new StringContent(
                        JsonSerializer.Serialize(payload),
                        Encoding.UTF8,
                        "application/json"));

                var content = await response.Content.ReadAsStringAsync();

                _logger.Debug("WhatsApp call action {Action} sent for call {CallId}. {Status}", request.Action, request.CallId, response.StatusCode);

                // An accepted call counts as connected: mark its start for the duration calculation.
                if (string.Equals(request.Action, "accept", StringComparison.OrdinalIgnoreCase))
                {
                    // An accept marks the call as started and connected whatever status WhatsApp
                    // returned, so its later end entry is a voice call; TryAdd keeps an earlier
                    // start time.
                    _callStartTimes.TryAdd(request.CallId, DateTime.UtcNow);
                    _connectedCallIds[request.CallId] = true;
                }

                return Ok(new { Success = response.IsSuccessStatusCode, StatusCode = (int)response.StatusCode, Content = content });
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Failed to send WhatsApp call action {Action} for call {CallId}.", request.Action, request.CallId);
                return StatusCode(StatusCodes.Status500InternalServerError, new
                {
                    Success = false,
                    Message = ex.Message
                });
            }
        }

        // ================================================================
        // Private helpers
        // ================================================================

        /// <summary>
        /// Hands an incoming WhatsApp call to the PBX, pre-accepts it at WhatsApp with the
        /// SDP answer and terminates it when the agent hangs up.
        /// </summary>
        private async Task HandleWhatsAppCall(
            string callId,
            string sdpOffer,
            string fromNumber,
            string fromName,
            string deviceName,
            int studio,
            string apiKey)
        {
            // Atomic guard against 360dialog's redelivered connect webhooks - every handled
            // copy would start its own PBX call.
            if (!_handledCallIds.TryAdd(callId, true))
            {
                // A repeated connect for a call id that is already claimed is dropped here.
                _logger.Debug("Ignoring redelivered WhatsApp connect webhook for {CallId} — already being handled", callId);
                return;
            }

            // With no WhatsApp tool the call is not answered, and its id stays claimed;
            // LogCallEndedMessageAsync releases ids when it logs a call's end.
            if (!_collaborationServer.CollaborationTools.TryGetWhatsApp(out var whatsApp))
            {
                _logger.Warning("WhatsApp is not active on this server. Incoming WhatsApp call not handled.");
                return;
            }

            var sdpTcs = new TaskCompletionSource<string>();

            // The handlers are declared before they are assigned, so that Cleanup can refer to all
            // three and the agent-hangup handler can call Cleanup.
            Action<string, string> onSdpAnswerReady = null;
            Action<string> onCallEstablished = null;
            Action<string> onCallTerminatedByAgent = null;

            // Detaches all handlers of this call and drops its cleanup entry. It runs on agent
            // hangup, on a failed start, or from the inbound terminate webhook through
            // _callCleanups.
            void Cleanup()
            {
                if (onSdpAnswerReady != null) whatsApp.SdpAnswerReady -= onSdpAnswerReady;
                if (onCallEstablished != null) whatsApp.CallEstablished -= onCallEstablished;
                if (onCallTerminatedByAgent != null) whatsApp.CallTerminatedByAgent -= onCallTerminatedByAgent;
                _callCleanups.TryRemove(callId, out _);
            }

            // The tool raises these events for every call, so each handler first compares the call
            // id. The SDP answer is sent to WhatsApp as pre_accept.
            onSdpAnswerReady = async (id, sdp) =>
            {
                if (id != callId) return;
                sdpTcs.TrySetResult(sdp);
                await SendCallAction(callId, "pre_accept", sdp, apiKey);
            };
            whatsApp.SdpAnswerReady += onSdpAnswerReady;

            // Only logs; nothing here waits on the WebRTC setup.
            onCallEstablished = id =>
            {
                if (id != callId) return;
                // called only once webrtc connection is fully established
                _logger.Debug("WebRTC established for {CallId} — waiting for agent TALK click", callId);
            };
            whatsApp.CallEstablished += onCallEstablished;

            onCallTerminatedByAgent = async id =>
            {
                _logger.Debug("Agent-terminated event received for call {Id} (expecting {CallId}).", id, callId);
                if (id != callId) return;
                // A hangup with no start time means the call never connected, so it is marked as
                // rejected and becomes "Rejected Call" when the end of the call is logged.
                if (!_callStartTimes.ContainsKey(callId)) _rejectedCallIds[callId] = true;
                await SendCallAction(callId, "terminate", null, apiKey);
                // Handlers are detached on agent hang-up, a failed start, or the terminate
                // webhook of a call ended by the customer.
                Cleanup();
            };
            whatsApp.CallTerminatedByAgent += onCallTerminatedByAgent;
            // Stored so that the terminate webhook of a call ended by the customer can detach
            // these handlers.
            _callCleanups[callId] = Cleanup;

            // If the PBX side cannot start, the call is rejected at WhatsApp, the handlers are
            // removed and the id is released, so a redelivered connect webhook can try again.
            if (!await whatsApp.HandleIncomingCall(callId, fromNumber, fromName, deviceName, studio, sdpOffer, string.Empty))
            {
                _logger.Debug("Unable to start incoming WhatsApp call {CallId}.", callId);
                await SendCallAction(callId, "reject", null, apiKey);
                Cleanup();
                _handledCallIds.TryRemove(callId, out _);
            }
        }

        /// <summary>
        /// Downloads binary media from 360dialog and stores it on disk.
        /// Returns the local file path (e.g. "/media/audio/wamid.xxx.ogg") or null on failure.
        /// The HTML page loads the file directly from this web host.
        /// </summary>
        private async Task<string> DownloadMediaToDisk(string mediaId, string apiKey, string mimeType)
        {
            try
            {
                _logger.Debug("Looking up media download URL from WhatsApp API for media {MediaId}.", mediaId);

                // First request: the media id as the path returns JSON holding the download URL.
                var urlResponse = await Send360DialogRequestAsync(
                    apiKey,
                    HttpMethod.Get,
                    _waApi.Url(mediaId),
                    null);

                if (!urlResponse.IsSuccessStatusCode)
                {
                    var errorContent = await urlResponse.Content.ReadAsStringAsync();
                    _logger.Warning("WhatsApp rejected media request {MediaId}. {Status} {Content}", mediaId, urlResponse.StatusCode, errorContent);
                    return null;
                }

                var urlJson = await urlResponse.Content.ReadAsStringAsync();
                var urlObj = JsonSerializer.Deserialize<JsonElement>(urlJson);
                // GetProperty throws when "url" is missing; the catch below then returns null.
                var downloadUrl = urlObj.GetProperty("url").GetString();

                if (string.IsNullOrEmpty(downloadUrl))
                {
                    _logger.Warning("WhatsApp returned an error. Download failed for media {MediaId}. {Content}", mediaId, urlJson);
                    return null;
                }

                // Rewrite the media CDN host to the configured API base URL
                downloadUrl = downloadUrl.Replace(_waApi.MediaCdnHost, _waApi.BaseUrl);

                // Second request: fetches the bytes from the rewritten URL with the same API key
                // header.
                var mediaResponse = await Send360DialogRequestAsync(
                    apiKey,
                    HttpMethod.Get,
                    downloadUrl,
                    null);

                if (!mediaResponse.IsSuccessStatusCode)
                {
                    _logger.Warning("Failed to download {MediaType}. {Status}", mimeType, mediaResponse.StatusCode);
                    return null;
                }

                // The whole file is held in memory before it is written.
                var mediaBytes = await mediaResponse.Content.ReadAsByteArrayAsync();

                // determine file extension from MIME type
                var ext = mimeType?.Contains("ogg")  == true ? ".ogg"  :
                          mimeType?.Contains("mp4")  == true ? ".mp4"  :
                          mimeType?.Contains("mpeg") == true ? ".mp3"  :
                          mimeType?.Contains("jpeg") == true ? ".jpg"  :
                          mimeType?.Contains("png")  == true ? ".png"  :
                          mimeType?.Contains("webp") == true ? ".webp" :
                          ".bin";

                // save to wwwroot/media/audio/{mediaId}.ogg etc.
                var mediaDir = Path.Combine(_env.WebRootPath, "media", "audio");
                // Every media kind, images, videos and documents included, goes into the same
                // media/audio folder; CreateDirectory does nothing when the folder already exists.
                Directory.CreateDirectory(mediaDir);

                // The extension comes from the MIME checks above, and the first match wins:
                // "audio/ogg; codecs=opus" gives .ogg, "video/mp4" .mp4, "audio/mpeg" .mp3,
                // "image/jpeg" .jpg, and "application/pdf" falls through to .bin.
                var fileName = $"{mediaId}{ext}";
                var filePath = Path.Combine(mediaDir, fileName);

                // An existing file with the same media id is overwritten, which happens when the
                // same message is handled for several studios.
                System.IO.File.WriteAllBytes(filePath, mediaBytes);

                // The path returned next is relative to the web root and points at the folder
                // written above.
                _logger.Debug("Media saved to disk: {FileName}", fileName);

                // return relative path the HTML page can load directly
                return $"/media/audio/{fileName}";
            }
            catch (Exception ex)
            {
                // Any failure, malformed JSON included, ends with null; the message is then saved
                // without a media URL.
                _logger.Error(ex, "Failed to download WhatsApp media {MediaId}.", mediaId);
                return null;
            }
        }

        /// <summary>
        /// Logs a call response to database when the call ends with termination or hang up.
        /// </summary>
        private async Task LogCallEndedMessageAsync(
            WhatsAppSettingsModel config,
            string callId,
            string clientNumber,
            string clientName,
            string groupName,
            bool isOutbound,
            WebhookCall terminateEvent = null)
        {
            // each call logs exactly one chat entry, no matter how often the call event arrives
            if (!string.IsNullOrEmpty(callId))
            {
                // The first caller for a call id records it and goes on, and every later caller
                // returns here. An empty call id skips this guard, so each such event writes its
                // own entry.
                if (!_loggedCallIds.TryAdd(callId, DateTime.UtcNow))
                {
                    return;
                }
                // Old ids are pruned only when a new one is added.
                PruneLoggedCallIds();
            }
            // Releases the connect guard of HandleWhatsAppCall for this call.
            _handledCallIds.TryRemove(callId, out _);

            try
            {
                var connection = await _collaborationServerConfig.GetHybridDatabaseConnection(
                    config.DeviceId,
                    config.Studio);

                // Without a connection nothing is written, and since the id is already recorded, a
                // later event for the call does not retry.
                if (connection == null)
                {
                    return;
                }

                var connectionString = $"Server={connection.SqlServer};Database={connection.SqlDatabase};User Id={connection.SqlUser};Password={connection.SqlPassword};";
                var hybridDb         = new HybridDbInterface(connectionString);

                var businessNumber = NormalizePhone(config.WhatsAppNumber);

                // Give the PBX a moment to feed its start timestamp before computing duration
                if (!string.IsNullOrEmpty(callId) && !_callStartTimes.ContainsKey(callId))
                {
                    // When no start time is known yet, waits 2 seconds in case one is still being
                    // recorded; the webhook processing that awaits this method is held up for that
                    // time.
                    await Task.Delay(2000);
                }

                // Prefer the duration WhatsApp reports for the call (0 s for a call that never
                // connected) over our own local timing.
                var reportedDuration = terminateEvent?.Duration;
                // The terminate event's duration and status, when present. A COMPLETED status or a
                // duration above 0 marks the call as connected, and a null duration counts as not
                // above 0.
                var reportedStatus   = terminateEvent?.Status ?? string.Empty;

                // a COMPLETED status or a reported duration marks the call as connected
                var isConnected = string.Equals(reportedStatus, "COMPLETED", StringComparison.OrdinalIgnoreCase) || reportedDuration > 0;

                // otherwise the locally tracked start time / connect signal decides.
                // A call that never connected leaves neither.
                var hadStartTime = _callStartTimes.TryRemove(callId, out var startTime);
                // The start time, connected flag and rejected mark of the call are all removed
                // here, whichever summary is chosen.
                var connected    = _connectedCallIds.TryRemove(callId, out _) || isConnected;
                var rejectedFlag = _rejectedCallIds.TryRemove(callId, out _);

                string callSummary;

                // Connected calls become a voice call entry, calls marked only as declined become
                // "Rejected Call", and all others "Missed Call".
                if (hadStartTime || connected)
                {
                    TimeSpan actualDuration;
                    if (reportedDuration > 0)
                    {
                        // WhatsApp's duration wins when it is above 0.
                        actualDuration = TimeSpan.FromSeconds(reportedDuration.Value);
                    }
                    else
                    {
                        // Otherwise the local start time is used; a call marked connected without
                        // a start time shows 0:00.
                        actualDuration = hadStartTime ? (DateTime.UtcNow - startTime) : TimeSpan.Zero;
                    }

                    // Minutes are the whole total minutes and seconds are zero-padded: 125 s gives
                    // "Voice Call • 2:05", and 3725 s gives "62:05".
                    callSummary = $"Voice Call • {(int)actualDuration.TotalMinutes}:{actualDuration.Seconds:D2}";
                }
                else if (rejectedFlag)
                {
                    callSummary = "Rejected Call";
                }
                else
                {
                    callSummary = "Missed Call";
                }

                // The client number is normalized, so "+436601" from the outbound paths is stored
                // as "436601"; Replied is true for outgoing calls.
                var callMessage = new ThMessage
                {
                    MessageId = Guid.NewGuid().ToString(),
                    BusinessNumber = businessNumber,
                    ClientNumber = NormalizePhone(clientNumber),
                    ClientName = clientName,
                    MessageType = "interactive",
                    TextMessage = callSummary,
                    Replied = isOutbound,
                    DateCreated = DateTime.UtcNow
                };

                // Saved, then pushed to the given group.
                await hybridDb.SaveWhatsAppMessageAsync(callMessage);

                // push to UI via SignalR
                await _hubContext.Clients.Group(groupName)
                    .SendAsync("OnNewWhatsAppMessage", config.Studio, callMessage);

                _logger.Debug("WhatsApp call {CallId} saved to chat history: {Text} (start time {HadStartTime}, connected {Connected}, rejected {Rejected}, reported {ReportedStatus} {ReportedDuration} s)",
                    callId, callMessage.TextMessage, hadStartTime, connected, rejectedFlag, reportedStatus, reportedDuration);
            }
            catch (Exception ex)
            {
                // Failures are logged at debug level only.
                _logger.Debug(ex, "Failed to save end of WhatsApp call {CallId} to chat history.", callId);
            }
        }

        /// <summary>
        /// Removes logged call ids older than the retention period; enumerating a
        /// ConcurrentDictionary while removing from it does not throw. With 24 hours of retention,
        /// an id logged 25 hours ago is removed on the next run.
        /// </summary>
        private static void PruneLoggedCallIds()
        {
            var cutoff = DateTime.UtcNow - LoggedCallIdRetention;
            foreach (var entry in _loggedCallIds)
            {
                if (entry.Value < cutoff)
                {
                    _loggedCallIds.TryRemove(entry.Key, out _);
                }
            }
        }

        /// <summary>Sends a single request to the 360dialog API.</summary>
        private Task<HttpResponseMessage> Send360DialogRequestAsync(
            string apiKey,
            HttpMethod method,
            string url,
            HttpContent content = null)
        {
            // A new request message is built for every call because an HttpRequestMessage can be
            // sent only once; content is null for the GET requests.
            var request = new HttpRequestMessage(method, url) { Content = content };
            // The API key goes in the configured header on every request.
            request.Headers.Add(_waApi.ApiKeyHeaderName, apiKey);

            // All requests share one HttpClient; the response goes back to the caller, which reads
            // its body and checks the status.
            return WhatsAppHttpClient.Shared.SendAsync(request);
        }

        /// <summary>
        /// Posts one call action to WhatsApp. Exceptions are caught and logged here, so the event
        /// handlers and webhook code that call it never see them.
        /// </summary>
        private async Task SendCallAction(string callId, string action, string sdp, string apiKey)
        {
            try
            {
                object payload;
                // With SDP the session is always labelled "answer", unlike CallAction, which takes
                // the type from the request.
                if (!string.IsNullOrEmpty(sdp))
                {
                    payload = new
                    {
                        messaging_product = "whatsapp",
                        call_id = callId,
                        action = action,
                        session = new
                        {
                            sdp_type = "answer",
                            sdp = sdp
                        }
                    };
                }
                else
                {
                    payload = new
                    {
                        messaging_product = "whatsapp",
                        call_id = callId,
                        action = action
                    };
                }

                var response = await Send360DialogRequestAsync(
                    apiKey,
                    HttpMethod.Post,
                    _waApi.Url("calling/calls"),
                    new StringContent(
                        JsonSerializer.Serialize(payload),
                        Encoding.UTF8,
                        "application/json"));

                // The body is read and dropped; the status is only logged, and a failure status
                // changes nothing.
                await response.Content.ReadAsStringAsync();

                _logger.Debug("WhatsApp call action {Action} sent for call {CallId}. {Status}", action, callId, response.StatusCode);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Failed to send WhatsApp call action {Action} for call {CallId}.", action, callId);
            }
        }

        /// <summary>
        /// 360dialog sends permission actions either as a JSON array
        /// ([{ action_name, can_perform_action }, ...]) or as an object
        /// ({ "start_call": true, ... }) depending on API version/account state.
        /// Normalize both into a list of { action_name, can_perform_action }.
        /// </summary>
        private static List<CallPermissionAction> NormalizeActions(JsonElement actionsProp)
        {
            var actions = new List<CallPermissionAction>();

            if (actionsProp.ValueKind == JsonValueKind.Array)
            {
                foreach (var item in actionsProp.EnumerateArray())
                {
                    // Array items that are not objects or that lack action_name are skipped.
                    if (item.ValueKind == JsonValueKind.Object
                        && item.TryGetProperty("action_name", out var nameProp))
                    {
                        // Only a JSON true counts; false, the string "true", 1 or a missing field
                        // all give false.
                        var can = item.TryGetProperty("can_perform_action", out var canProp)
                            && canProp.ValueKind == JsonValueKind.True;

                        actions.Add(new CallPermissionAction
                        {
                            action_name = nameProp.GetString(),
                            can_perform_action = can
                        });
                    }
                }
            }
            else if (actionsProp.ValueKind == JsonValueKind.Object)
            {
                // Object form: { start_call: true, other: false } gives two entries, start_call
                // allowed and other not.
                foreach (var entry in actionsProp.EnumerateObject())
                {
                    var can = entry.Value.ValueKind == JsonValueKind.True;

                    actions.Add(new CallPermissionAction
                    {
                        action_name = entry.Name,
                        can_perform_action = can
                    });
                }
            }

            // Any other kind, such as null or a number, returns an empty list.
            return actions;
        }

        /// <summary>
        /// Makes start_call available when the customer was in contact recently (likely still
        /// within the current 24 hour session window). Returns whether WhatsApp itself reported
        /// start_call as possible.
        /// </summary>
        private static bool ApplyRecentContactOverride(
            List<CallPermissionAction> actions,
            bool recentCustomerContact)
        {
            // True only when start_call is present and WhatsApp allows it.
            var original = actions.FirstOrDefault(a => a.action_name == "start_call")?.can_perform_action == true;

            // Example: WhatsApp lists start_call as false and the customer wrote 3 hours ago, so
            // the entry is replaced by start_call true and false is still returned. With no recent
            // contact the list is left as it is.
            if (!original && recentCustomerContact)
            {
                actions.RemoveAll(a => a.action_name == "start_call");
                actions.Add(new CallPermissionAction { action_name = "start_call", can_perform_action = true });
            }

            return original;
        }

        private static CallPermissionInfo NormalizePermission(JsonElement permissionProp)
        {
            // Starts from no permission, so any missing or malformed part keeps that default.
            var info = new CallPermissionInfo { status = "no_permission" };

            if (permissionProp.ValueKind != JsonValueKind.Object)
            {
                return info;
            }

            if (permissionProp.TryGetProperty("status", out var statusProp) && statusProp.ValueKind == JsonValueKind.String)
            {
                info.status = statusProp.GetString();
            }

            // A fractional or out-of-range expiry fails TryGetInt64 and stays null.
            if (permissionProp.TryGetProperty("expiration_time", out var expProp) && expProp.ValueKind == JsonValueKind.Number
                && expProp.TryGetInt64(out var exp))
            {
                info.expiration_time = exp;
            }

            return info;
        }

        private async Task<bool> IsAuthorizedWebhookRequestAsync()
        {
            // The credentials are read from the configuration on every webhook call.
            var (username, password) = await _collaborationServerConfig.GetWhatsAppWebhookCredentials();

            // Without both a username and a password, every webhook is rejected.
            if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(password))
            {
                // Throttled warning; the static timestamp is shared by all requests.
                if (DateTime.UtcNow - _lastWebhookPasswordWarningUtc >= WebhookPasswordWarningInterval)
                {
                    _lastWebhookPasswordWarningUtc = DateTime.UtcNow;
                    _logger.Warning("WhatsApp webhook username and password are not configured. All incoming requests are rejected.");
                }
                return false;
            }

            // The expected header is "Basic " followed by the Base64 of "username:password" in
            // UTF-8.
            var expectedValue = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes($"{username}:{password}"));
            var authHeader = Request.Headers["Authorization"].ToString();

            // Exact, case-sensitive comparison of the whole header, so a lower-case "basic" scheme
            // or extra spaces fail.
            return !string.IsNullOrEmpty(authHeader) && string.Equals(authHeader, expectedValue, StringComparison.Ordinal);
        }

        /// <summary>
        /// Rejects requests routed through the public URL when API access from there is disabled.
        /// </summary>
        private bool IsBlockedFromPublicUrl(string apiRoute)
        {
            // The configuration decides from the request itself; the route argument only goes into
            // the warning.
            if (!_collaborationServerConfig.IsBlockApiCall(Request))
            {
                return false;
            }

            _logger.Warning("Blocked request to {Route} from the public URL (API access from public URL is disabled).", apiRoute);
            return true;
        }

        private static string NormalizePhone(string phone)
        {
            // Removes "+", spaces and dashes, then trims what is left: "+43 660-12 34" becomes
            // "436601234". Null stays null, and other characters such as parentheses are kept.
            return phone?.Replace("+", "").Replace(" ", "").Replace("-", "").Trim();
        }
    }
}
