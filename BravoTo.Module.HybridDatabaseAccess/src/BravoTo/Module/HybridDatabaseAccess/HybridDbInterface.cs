/*
 * Reads and writes callers, cities, WebRTC entries and WhatsApp message rows through an Entity
 * Framework Core HybridDbContext. Each public method opens its own context through GetDbContext,
 * checks CanConnectAsync, runs one query or save and disposes the context, so no context or
 * tracked entity is shared between calls. Errors are caught and logged through Serilog, and
 * methods return a fallback such as null, false, zero or an empty list instead of throwing.
 * WhatsApp rows are grouped by client number and business number, and they carry read, favourite,
 * noted, reply and call-permission state. Searches escape LIKE wildcards and normalise phone
 * numbers before filtering.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using BravoTo.Module.HybridDatabaseAccess.Models;
using Microsoft.EntityFrameworkCore;
using Serilog;

namespace BravoTo.Module.HybridDatabaseAccess;

/// <summary>
/// Which constructor is used decides how GetDbContext builds contexts. Because every call creates
/// and disposes its own context, concurrent calls on one instance do not share change tracking.
/// </summary>
public class HybridDbInterface
{
    /// <summary>
    /// Used only when _connectionStr is null or empty, which is the case after the options
    /// constructor.
    /// </summary>
    private readonly DbContextOptions<HybridDbContext> _options;
    /// <summary>
    /// A non-empty value takes precedence over _options in GetDbContext.
    /// </summary>
    private readonly string _connectionStr;
    /// <summary>
    /// Passed as the escape character to every EF.Functions.Like call. It must stay the same
    /// character that EscapeLikePattern puts in front of wildcards, or escaped text would match
    /// literally as backslashes.
    /// </summary>
    private const string LikeEscape = "\\";
    /// <summary>
    /// Caps the distinct normalised numbers used in a search, so the generated IN list stays
    /// bounded. For example, with 250 distinct valid numbers only the first 200 in input order are
    /// kept.
    /// </summary>
    private const int MaxSearchNumbers = 200;

    /// <summary>
    /// Leaves _connectionStr null, so GetDbContext builds contexts from these options.
    /// </summary>
    public HybridDbInterface(DbContextOptions<HybridDbContext> options)
    {
        _options = options;
    }

    /// <summary>
    /// A non-empty string here makes GetDbContext build every context from this connection string.
    /// </summary>
    public HybridDbInterface(string connectionStr)
    {
        _connectionStr = connectionStr;
    }

    /// <summary>
    /// Unlike the other methods, this one returns the exception message to the caller. Success
    /// false with an empty message means CanConnectAsync answered false without throwing.
    /// </summary>
    public async Task<CheckDbConnectionResult> CheckConnection()
    {
        try
        {
            using var dbContext = GetDbContext();
            var canConnect = await dbContext.Database.CanConnectAsync();
            return new CheckDbConnectionResult { Success = canConnect, ErrorMessage = "" };
        }
        catch (Exception ex)
        {
            return new CheckDbConnectionResult { Success = false, ErrorMessage = ex.Message };
        }
    }

    public async Task<ThCaller?> GetCaller(int callerId)
    {
        // Zero and negative ids return null before any context is opened.
        if (callerId <= 0) return null;
        try
        {
            using var dbContext = GetDbContext();
            // When the database is unreachable, control falls through to the final return null,
            // which looks the same to the caller as a missing row.
            if (await dbContext.Database.CanConnectAsync())
            {
                // The inner try gives query failures a different log message from failures while
                // creating the context or connecting.
                try
                {
                    // FirstOrDefaultAsync yields null when no caller has this id.
                    return await dbContext.ThCaller.FirstOrDefaultAsync(c => c.CallerId == callerId);
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "GetCaller query failed | CallerId: {CallerId}", callerId);
                }
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "GetCaller failed | CallerId: {CallerId}", callerId);
        }
        return null;
    }

    public async Task<ThCity?> GetCity(int cityId)
    {
        // Same pattern as GetCaller: non-positive ids, a missing row, no connection and errors all
        // end in null.
        if (cityId <= 0) return null;
        try
        {
            using var dbContext = GetDbContext();
            if (await dbContext.Database.CanConnectAsync())
            {
                try
                {
                    return await dbContext.ThCity.FirstOrDefaultAsync(c => c.CityId == cityId);
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "GetCity query failed | CityId: {CityId}", cityId);
                }
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "GetCity failed | CityId: {CityId}", cityId);
        }

        return null;
    }

    public async Task<IEnumerable<ThWebRtc>> GetWebRtcEntries()
    {
        try
        {
            using var dbContext = GetDbContext();
            if (await dbContext.Database.CanConnectAsync())
            {
                try
                {
                    // Loads the whole table into memory with no filter or paging.
                    return await dbContext.ThWebRtc.ToListAsync();
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "GetWebRtcEntries query failed");
                }
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "GetWebRtcEntries failed");
        }

        // An empty sequence covers both no connection and a failed query, so callers cannot tell
        // these apart from an empty table.
        return Enumerable.Empty<ThWebRtc>();
    }

    public async Task<ThWebRtc?> GetWebRtcEntry(string id)
    {
        try
        {
            using var dbContext = GetDbContext();
            if (await dbContext.Database.CanConnectAsync())
            {
                try
                {
                    // The id is compared with the text form of Id rather than with a typed key, so
                    // callers pass the key as text. An id that matches no row yields null.
                    return await dbContext.ThWebRtc.Where(w => w.Id.ToString().Equals(id)).FirstOrDefaultAsync();
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "GetWebRtcEntry query failed | Id: {Id}", id);
                }
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "GetWebRtcEntry failed | Id: {Id}", id);
        }

        return null;
    }

    public async Task<ThWebRtc?> InsertWebRtcEntryAsync(ThWebRtc entry)
    {
        try
        {
            using var dbContext = GetDbContext();
            if (await dbContext.Database.CanConnectAsync())
            {
                // AddAsync only tracks the entry. Nothing is written until SaveChangesAsync, after
                // which EF Core fills in any store-generated key on the same object.
                await dbContext.ThWebRtc.AddAsync(entry);
                await dbContext.SaveChangesAsync();
                // Returns the instance that was passed in, now saved. Null means either no
                // connection or an exception.
                return entry;
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "InsertWebRtcEntryAsync failed");
        }

        return null;
    }

    /// <summary>
    /// applyChanges runs on the tracked entity, so change tracking detects its edits and
    /// SaveChangesAsync writes them. An exception thrown inside applyChanges is caught here as well
    /// and ends in null.
    /// </summary>
    public async Task<ThWebRtc?> UpdateWebRtcEntryAsync(string id, Action<ThWebRtc> applyChanges)
    {
        try
        {
            using var dbContext = GetDbContext();
            if (await dbContext.Database.CanConnectAsync())
            {
                var entry = await dbContext.ThWebRtc.Where(w => w.Id.ToString().Equals(id))
                    .FirstOrDefaultAsync();
                // A missing row returns null without calling applyChanges.
                if (entry == null) return null;
                applyChanges(entry);
                await dbContext.SaveChangesAsync();
                return entry;
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "UpdateWebRtcEntryAsync failed | Id: {Id}", id);
        }

        return null;
    }

    /// <summary>
    /// Returns true only after the row is removed and the save succeeds. A missing row, no
    /// connection and errors all return false.
    /// </summary>
    public async Task<bool> DeleteWebRtcEntryAsync(string id)
    {
        try
        {
            using var dbContext = GetDbContext();
            if (await dbContext.Database.CanConnectAsync())
            {
                var entry = await dbContext.ThWebRtc.Where(w => w.Id.ToString().Equals(id))
                    .FirstOrDefaultAsync();
                if (entry == null) return false;
                dbContext.ThWebRtc.Remove(entry);
                await dbContext.SaveChangesAsync();
                return true;
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "DeleteWebRtcEntryAsync failed | Id: {Id}", id);
        }

        return false;
    }

    /// <summary>
    /// The caller gets no result. Whether the row was stored is visible only in the Debug, Warning
    /// or Error log entries.
    /// </summary>
    public async Task SaveWhatsAppMessageAsync(ThMessage message)
    {
        try
        {
            using var dbContext = GetDbContext();
            if (await dbContext.Database.CanConnectAsync())
            {
                await dbContext.ThMessage.AddAsync(message);
                await dbContext.SaveChangesAsync();

                Log.Debug("WhatsApp message {MessageId} was saved to the database.", message.MessageId);
            }
            else
            {
                Log.Warning("Failed to connect to the database. WhatsApp message {MessageId} was not saved.",
                    message.MessageId);
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Failed to save WhatsApp message {MessageId} to the database.", message.MessageId);
        }
    }

    /// <summary>
    /// Without search or numbers this overload always takes the last-seven-days branch of the full
    /// overload.
    /// </summary>
    public Task<(List<ThMessage> messages, int total)> GetWhatsAppMessagesAsync(string deviceId, int studio,
        string businessNumber, int skip = 0, int take = 25)
    {
        return GetWhatsAppMessagesAsync(deviceId, studio, businessNumber, skip, take, null, null);
    }

    /// <summary>
    /// Picks one of three filters: no search and no numbers gives the last seven days, numbers
    /// alone match those client numbers exactly, and a search matches text fields with LIKE plus
    /// any given numbers. deviceId and studio appear only in the error log, not in the query.
    /// </summary>
    public async Task<(List<ThMessage> messages, int total)> GetWhatsAppMessagesAsync(string deviceId, int studio,
        string businessNumber, int skip, int take, string? search, IEnumerable<string>? numbers)
    {
        try
        {
            using var dbContext = GetDbContext();
            if (await dbContext.Database.CanConnectAsync())
            {
                // Trimming makes a whitespace-only search count as empty, so it does not turn on
                // the text filter.
                search = search?.Trim();
                // Invalid numbers become empty and are dropped, and equal forms collapse. For
                // example, "+49 170-123", "49170123" and "abc" give the single entry "49170123".
                var numberList = (numbers ?? [])
                    .Select(NormalizePhoneNumber)
                    .Where(n => !string.IsNullOrEmpty(n))
                    .Distinct()
                    .Take(MaxSearchNumbers)
                    .ToList();

                // A filter is active when there is a non-empty search or at least one valid
                // number.
                var hasFilter = !string.IsNullOrEmpty(search) || numberList.Count > 0;
                // Rows with an empty client number are always excluded, which includes reply rows
                // saved with the default empty ClientNumber.
                var query = dbContext.ThMessage.Where(m =>
                    !string.IsNullOrEmpty(m.ClientNumber) && m.BusinessNumber == businessNumber);

                if (!hasFilter)
                {
                    // Compared against UTC now, matching the DateTime.UtcNow stamp that
                    // SaveWhatsAppReplyAsync puts on reply rows.
                    var cutoff = DateTime.UtcNow.AddDays(-7);
                    query = query.Where(m => m.DateCreated >= cutoff);
                }
                else if (string.IsNullOrEmpty(search))
                {
                    // Exact match on the normalised list, so a stored ClientNumber that contains
                    // "+" or spaces would not match.
                    query = query.Where(m => numberList.Contains(m.ClientNumber));
                }
                else
                {
                    // Wildcards typed by the user are escaped, so a search of "50%" looks for the
                    // literal text "50%" anywhere in the field.
                    var pattern = "%" + EscapeLikePattern(search) + "%";
                    // The client number is matched with the digit-only form when the search looks
                    // like a phone number. For example, "+41 79" gives "%4179%", while "anna"
                    // normalises to empty and so keeps "%anna%".
                    var normalizedSearch = NormalizePhoneNumber(search);
                    var numberPattern = "%" +
                                        EscapeLikePattern(string.IsNullOrEmpty(normalizedSearch)
                                            ? search
                                            : normalizedSearch) + "%";

                    // Rows match if any text field contains the search or any given number matches
                    // exactly. ClientName is searched only on rows not marked replied, because on
                    // reply rows it holds the staff sender rather than the customer.
                    query = query.Where(m =>
                        EF.Functions.Like(m.TextMessage, pattern, LikeEscape) ||
                        EF.Functions.Like(m.Caption, pattern, LikeEscape) ||
                        EF.Functions.Like(m.FileName, pattern, LikeEscape) ||
                        EF.Functions.Like(m.ReplyText, pattern, LikeEscape) ||
                        EF.Functions.Like(m.ClientNumber, numberPattern, LikeEscape) ||
                        ((m.Replied == null || m.Replied == false) &&
                         EF.Functions.Like(m.ClientName, pattern, LikeEscape)) ||
                        numberList.Contains(m.ClientNumber));
                }

                // The total counts the whole filtered set before paging, so callers can tell how
                // many pages exist.
                var total = await query.CountAsync();
                // Newest-first ordering makes skip move back in time. For example, skip 25 and
                // take 25 return the 26th to 50th newest matches.
                var messages = await query.OrderByDescending(m => m.DateCreated).Skip(skip).Take(take).ToListAsync();
                // Puts the page back into oldest-first order for display, while keeping the
                // newest-first paging.
                messages.Reverse();
                return (messages, total);
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Failed to load the WhatsApp messages of device {DeviceId}, studio {Studio}, from the database.",
                deviceId, studio);
        }

        // An empty page with total 0 covers both no connection and a failed query.
        return ([], 0);
    }

    /// <summary>
    /// The backslash is escaped first so the backslashes added for the other characters are not
    /// doubled. For example, "50%_off" becomes "50\%\_off". "[" is escaped as well because some
    /// providers treat brackets as character sets in LIKE.
    /// </summary>
    private static string EscapeLikePattern(string text)
    {
        return text.Replace("\\", "\\\\").Replace("%", "\\%").Replace("_", "\\_").Replace("[", "\\[");
    }

    /// <summary>
    /// Removes "+", spaces and hyphens. Any other non-digit character makes the whole result empty,
    /// so "+41 79-1" gives "41791" but "41/79" gives "". char.IsDigit also accepts Unicode decimal
    /// digits from other scripts.
    /// </summary>
    private static string NormalizePhoneNumber(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return string.Empty;
        var s = text.Replace("+", "").Replace(" ", "").Replace("-", "");
        if (!s.All(char.IsDigit))
            return string.Empty;
        return s;
    }

    /// <summary>
    /// Counts distinct client numbers with at least one non-replied message in the window, not the
    /// number of messages. deviceId and studio are used only for logging.
    /// </summary>
    public async Task<int> CountWhatsAppMessagesAsync(string deviceId, int studio, string businessNumber)
    {
        try
        {
            using var dbContext = GetDbContext();
            if (await dbContext.Database.CanConnectAsync())
            {
                // This window is seven months, not the seven days that GetWhatsAppMessagesAsync
                // uses when no filter is set.
                var cutoff = DateTime.UtcNow.AddMonths(-7);
                return await dbContext.ThMessage
                    .Where(m => m.Replied != true && !string.IsNullOrEmpty(m.ClientNumber) &&
                                m.BusinessNumber == businessNumber && m.DateCreated >= cutoff)
                    .Select(m => m.ClientNumber)
                    .Distinct()
                    .CountAsync();
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Failed to count the WhatsApp messages of device {DeviceId}, studio {Studio}, in the database.",
                deviceId, studio);
        }

        return 0;
    }

    /// <summary>
    /// Loads only unread rows and saves all the flag changes at once. When none are unread the save
    /// has nothing to write.
    /// </summary>
    public async Task MarkWhatsAppMessagesAsReadAsync(string clientNumber, string businessNumber)
    {
        try
        {
            using var dbContext = GetDbContext();
            if (await dbContext.Database.CanConnectAsync())
            {
                var messages = await dbContext.ThMessage
                    .Where(m => m.ClientNumber == clientNumber && m.BusinessNumber == businessNumber && !m.IsRead)
                    .ToListAsync();
                foreach (var message in messages)
                    message.IsRead = true;
                await dbContext.SaveChangesAsync();
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex,
                "Failed to mark the WhatsApp messages from {ClientNumber} as read in the database (business number {BusinessNumber}).",
                clientNumber, businessNumber);
        }
    }

    /// <summary>
    /// Call permission request and reply rows are kept, so the permission lookups below still see
    /// them after the conversation is deleted. Returns true even when no rows matched.
    /// </summary>
    public async Task<bool> DeleteContactMessagesAsync(string clientNumber, string businessNumber)
    {
        try
        {
            using var dbContext = GetDbContext();
            if (await dbContext.Database.CanConnectAsync())
            {
                var messages = await dbContext.ThMessage.Where(m =>
                        m.ClientNumber == clientNumber && m.BusinessNumber == businessNumber &&
                        m.MessageType != "call_permission_request" && m.MessageType != "call_permission_reply")
                    .ToListAsync();
                dbContext.ThMessage.RemoveRange(messages);
                await dbContext.SaveChangesAsync();
                Log.Debug(
                    "{Count} WhatsApp messages from {ClientNumber} were deleted from the database (business number {BusinessNumber}).",
                    messages.Count, clientNumber, businessNumber);
                return true;
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex,
                "Failed to delete the WhatsApp messages from {ClientNumber} in the database (business number {BusinessNumber}).",
                clientNumber, businessNumber);
        }

        return false;
    }

    /// <summary>
    /// An unknown messageId does nothing, and the caller is not told.
    /// </summary>
    public async Task UpdateWhatsAppMediaUrlAsync(string messageId, string mediaUrl)
    {
        try
        {
            using var dbContext = GetDbContext();
            if (await dbContext.Database.CanConnectAsync())
            {
                var message = await dbContext.ThMessage.FirstOrDefaultAsync(m => m.MessageId == messageId);
                if (message != null)
                {
                    message.MediaUrl = mediaUrl;
                    await dbContext.SaveChangesAsync();
                }
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Failed to update the media URL of WhatsApp message {MessageId} in the database.", messageId);
        }
    }

    /// <summary>
    /// Stores a staff reply as its own row with Replied set. This row is therefore left out of
    /// inbound-time, client-name and unread-contact counts. If the default empty client number is
    /// kept, the row never shows in GetWhatsAppMessagesAsync, which skips empty client numbers.
    /// </summary>
    public async Task SaveWhatsAppReplyAsync(string replyToMessageId, string replyText, string sentBy,
        string clientNumber = "", string businessNumber = "")
    {
        try
        {
            using var dbContext = GetDbContext();
            if (await dbContext.Database.CanConnectAsync())
            {
                // A new Guid serves as MessageId because a locally created reply has no id of its
                // own. ReplyToMessageId links the reply to the message it answers.
                var replyMessage = new ThMessage
                {
                    MessageId = Guid.NewGuid().ToString(),
                    BusinessNumber = businessNumber,
                    ClientNumber = clientNumber,
                    ClientName = sentBy,
                    MessageType = "text",
                    TextMessage = replyText,
                    Replied = true,
                    ReplyText = replyText,
                    ReplyToMessageId = replyToMessageId,
                    DateCreated = DateTime.UtcNow
                };
                await dbContext.ThMessage.AddAsync(replyMessage);
                await dbContext.SaveChangesAsync();
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex,
                "Failed to save the reply to WhatsApp message {ReplyToMessageId} from {ClientNumber} in the database (business number {BusinessNumber}).",
                replyToMessageId, clientNumber, businessNumber);
        }
    }

    /// <summary>
    /// A message counts as inbound when Replied is false or null.
    /// </summary>
    public async Task<DateTime?> GetLastInboundMessageTimeAsync(string clientNumber, string businessNumber)
    {
        try
        {
            using var dbContext = GetDbContext();
            if (await dbContext.Database.CanConnectAsync())
            {
                // The cast to a nullable DateTime makes FirstOrDefaultAsync return null, not
                // DateTime.MinValue, when no row matches.
                return await dbContext.ThMessage
                    .Where(m => m.ClientNumber == clientNumber && m.BusinessNumber == businessNumber &&
                                m.Replied != true)
                    .OrderByDescending(m => m.DateCreated)
                    .Select(m => (DateTime?)m.DateCreated)
                    .FirstOrDefaultAsync();
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex,
                "Failed to read from the database when {ClientNumber} last sent a WhatsApp message (business number {BusinessNumber}).",
                clientNumber, businessNumber);
        }

        return null;
    }

    /// <summary>
    /// Returns the whole newest reply row rather than only its time, so the caller can read its
    /// content. Null means none was found, there was no connection, or an error occurred.
    /// </summary>
    public async Task<ThMessage?> GetLastCallPermissionReplyAsync(string clientNumber, string businessNumber)
    {
        try
        {
            using var dbContext = GetDbContext();
            if (await dbContext.Database.CanConnectAsync())
            {
                return await dbContext.ThMessage
                    .Where(m => m.ClientNumber == clientNumber && m.BusinessNumber == businessNumber &&
                                m.MessageType == "call_permission_reply")
                    .OrderByDescending(m => m.DateCreated)
                    .FirstOrDefaultAsync();
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex,
                "Failed to read the last call permission reply from {ClientNumber} from the database (business number {BusinessNumber}).",
                clientNumber, businessNumber);
        }

        return null;
    }

    /// <summary>
    /// The nullable cast, as above, turns "never requested" into null.
    /// </summary>
    public async Task<DateTime?> GetLastCallPermissionRequestTimeAsync(string clientNumber, string businessNumber)
    {
        try
        {
            using var dbContext = GetDbContext();
            if (await dbContext.Database.CanConnectAsync())
            {
                return await dbContext.ThMessage
                    .Where(m => m.ClientNumber == clientNumber && m.BusinessNumber == businessNumber &&
                                m.MessageType == "call_permission_request")
                    .OrderByDescending(m => m.DateCreated)
                    .Select(m => (DateTime?)m.DateCreated)
                    .FirstOrDefaultAsync();
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex,
                "Failed to read from the database when a call permission request was last sent to {ClientNumber} (business number {BusinessNumber}).",
                clientNumber, businessNumber);
        }

        return null;
    }

    /// <summary>
    /// Returns the times in ascending order from since onward, so a caller can count requests
    /// within a window. The list is empty on no match, no connection or error.
    /// </summary>
    public async Task<List<DateTime>> GetCallPermissionRequestTimesSinceAsync(string clientNumber, string businessNumber,
        DateTime since)
    {
        try
        {
            using var dbContext = GetDbContext();
            if (await dbContext.Database.CanConnectAsync())
            {
                return await dbContext.ThMessage
                    .Where(m => m.ClientNumber == clientNumber && m.BusinessNumber == businessNumber &&
                                m.MessageType == "call_permission_request" && m.DateCreated >= since)
                    .OrderBy(m => m.DateCreated)
                    .Select(m => m.DateCreated)
                    .ToListAsync();
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex,
                "Failed to read the call permission requests sent to {ClientNumber} from the database (business number {BusinessNumber}).",
                clientNumber, businessNumber);
        }

        return [];
    }

    /// <summary>
    /// A connected call is recognised by an interactive message whose text starts with "Voice
    /// Call". The null check keeps rows without text out of the StartsWith test.
    /// </summary>
    public async Task<DateTime?> GetLastConnectedCallTimeAsync(string clientNumber, string businessNumber)
    {
        try
        {
            using var dbContext = GetDbContext();
            if (await dbContext.Database.CanConnectAsync())
            {
                return await dbContext.ThMessage
                    .Where(m => m.ClientNumber == clientNumber && m.BusinessNumber == businessNumber &&
                                m.MessageType == "interactive" &&
                                m.TextMessage != null && m.TextMessage.StartsWith("Voice Call"))
                    .OrderByDescending(m => m.DateCreated)
                    .Select(m => (DateTime?)m.DateCreated)
                    .FirstOrDefaultAsync();
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex,
                "Failed to read from the database when the last WhatsApp call with {ClientNumber} was connected (business number {BusinessNumber}).",
                clientNumber, businessNumber);
        }

        return null;
    }

    /// <summary>
    /// Every message type except an outgoing permission request counts as contact, so sending a
    /// request does not push the time forward. Staff replies and permission replies do count.
    /// </summary>
    public async Task<DateTime?> GetLastCustomerContactTimeAsync(string clientNumber, string businessNumber)
    {
        try
        {
            using var dbContext = GetDbContext();
            if (await dbContext.Database.CanConnectAsync())
            {
                return await dbContext.ThMessage
                    .Where(m => m.ClientNumber == clientNumber && m.BusinessNumber == businessNumber &&
                                m.MessageType != "call_permission_request")
                    .OrderByDescending(m => m.DateCreated)
                    .Select(m => (DateTime?)m.DateCreated)
                    .FirstOrDefaultAsync();
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex,
                "Failed to read from the database when {ClientNumber} last contacted the studio (business number {BusinessNumber}).",
                clientNumber, businessNumber);
        }

        return null;
    }

    /// <summary>
    /// With days null the whole conversation is counted. Paging and the final reverse work as in
    /// GetWhatsAppMessagesAsync, with a default page of 1000.
    /// </summary>
    public async Task<(List<ThMessage> messages, int total)> GetContactMessagesAsync(string clientNumber,
        string businessNumber, int? days = null, int skip = 0, int take = 1000)
    {
        try
        {
            using var dbContext = GetDbContext();
            if (await dbContext.Database.CanConnectAsync())
            {
                var query = dbContext.ThMessage
                    .Where(m => m.ClientNumber == clientNumber && m.BusinessNumber == businessNumber);
                if (days.HasValue)
                {
                    // For example, days 30 keeps rows from 30 days before the current UTC time
                    // onward.
                    var since = DateTime.UtcNow.AddDays(-days.Value);
                    query = query.Where(m => m.DateCreated >= since);
                }

                var total = await query.CountAsync();
                var messages = await query.OrderByDescending(m => m.DateCreated).Skip(skip).Take(take).ToListAsync();
                messages.Reverse();
                return (messages, total);
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex,
                "Failed to load the WhatsApp conversation with {ClientNumber} from the database (business number {BusinessNumber}).",
                clientNumber, businessNumber);
        }

        return ([], 0);
    }

    /// <summary>
    /// Null covers no named inbound row, no connection and errors alike.
    /// </summary>
    public async Task<string?> GetLatestClientNameAsync(string clientNumber, string businessNumber)
    {
        try
        {
            using var dbContext = GetDbContext();
            if (await dbContext.Database.CanConnectAsync())
            {
                // The newest non-empty name is returned. Rows flagged as replied are skipped, since
                // replies keep the staff sender in ClientName.
                return await dbContext.ThMessage
                    .Where(m => m.ClientNumber == clientNumber && m.BusinessNumber == businessNumber &&
                                m.Replied != true && !string.IsNullOrEmpty(m.ClientName))
                    .OrderByDescending(m => m.DateCreated)
                    .Select(m => m.ClientName)
                    .FirstOrDefaultAsync();
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Failed to read the name of {ClientNumber} from the database (business number {BusinessNumber}).",
                clientNumber, businessNumber);
        }

        return null;
    }

    /// <summary>
    /// An unknown messageId does nothing. Only this row changes, but IsContactFavouriteAsync then
    /// reports the whole contact as favourite.
    /// </summary>
    public async Task SetWhatsAppMessageFavouriteAsync(string messageId, bool value)
    {
        try
        {
            using var dbContext = GetDbContext();
            if (await dbContext.Database.CanConnectAsync())
            {
                var message = await dbContext.ThMessage.FirstOrDefaultAsync(m => m.MessageId == messageId);
                if (message != null)
                {
                    message.IsFavourite = value;
                    await dbContext.SaveChangesAsync();
                }
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex,
                "Failed to mark WhatsApp message {MessageId} as {Favourite} in the database.",
                messageId, value ? "favourite" : "not favourite");
        }
    }

    /// <summary>
    /// A contact's favourite state is stored on each of its message rows, and only rows that exist
    /// now are updated. Later rows, such as replies saved by SaveWhatsAppReplyAsync, keep the
    /// default IsFavourite. Since IsContactFavouriteAsync needs only one flagged row, the contact
    /// still reads as favourite after they arrive.
    /// </summary>
    public async Task SetContactFavouriteAsync(string clientNumber, string businessNumber, bool value)
    {
        try
        {
            using var dbContext = GetDbContext();
            if (await dbContext.Database.CanConnectAsync())
            {
                var messages = await dbContext.ThMessage
                    .Where(m => m.ClientNumber == clientNumber && m.BusinessNumber == businessNumber)
                    .ToListAsync();
                foreach (var message in messages)
                    message.IsFavourite = value;
                await dbContext.SaveChangesAsync();
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Failed to mark {ClientNumber} as {Favourite} in the database (business number {BusinessNumber}).",
                clientNumber, value ? "favourite" : "not favourite", businessNumber);
        }
    }

    /// <summary>
    /// True as soon as any single row of the conversation is flagged favourite. False also covers
    /// no connection and errors.
    /// </summary>
    public async Task<bool> IsContactFavouriteAsync(string clientNumber, string businessNumber)
    {
        try
        {
            using var dbContext = GetDbContext();
            if (await dbContext.Database.CanConnectAsync())
            {
                return await dbContext.ThMessage.AnyAsync(m =>
                    m.ClientNumber == clientNumber && m.BusinessNumber == businessNumber && m.IsFavourite);
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex,
                "Failed to read from the database whether {ClientNumber} is a favourite (business number {BusinessNumber}).",
                clientNumber, businessNumber);
        }

        return false;
    }

    /// <summary>
    /// Sets the flag on a single message. An unknown messageId does nothing.
    /// </summary>
    public async Task SetMessageNotedAsync(string messageId, bool value)
    {
        try
        {
            using var dbContext = GetDbContext();
            if (await dbContext.Database.CanConnectAsync())
            {
                var message = await dbContext.ThMessage.FirstOrDefaultAsync(m => m.MessageId == messageId);
                if (message != null)
                {
                    message.IsNoted = value;
                    await dbContext.SaveChangesAsync();
                }
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex,
                "Failed to mark WhatsApp message {MessageId} as {Noted} in the database.",
                messageId, value ? "noted" : "not noted");
        }
    }

    /// <summary>
    /// Returns a new context on each call, and the caller owns and disposes it. Every method here
    /// does so with using var.
    /// </summary>
    private HybridDbContext GetDbContext()
    {
        return !string.IsNullOrEmpty(_connectionStr)
            ? new HybridDbContext(_connectionStr)
            : new HybridDbContext(_options);
    }
}
