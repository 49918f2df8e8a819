/*
 * Seeds the SQLite-backed message store with six messages between one business number and one
 * client, each with its own type and age. It then checks that every window, call and permission
 * query picks out only the rows it should. Save fixes both numbers on every row, so all rows
 * belong to one conversation, while _db comes from the SqliteHybridDbTests base. Times are
 * compared within one second of the expected offset from the single captured now.
 */
using BravoTo.Lower.Tests;
using BravoTo.Module.HybridDatabaseAccess;
using BravoTo.Module.HybridDatabaseAccess.Models;

namespace BravoTo.WhatsApp.Tests
{
    /// <summary>
    /// The message-store queries the 24-hour window, the call-permission limits and the permission
    /// status of the WhatsApp controller rest on, run on SQLite through HybridDbInterface's options constructor.
    /// </summary>
    public sealed class HybridDbWindowTests : SqliteHybridDbTests
    {
        private const string Business = "4930123456";
        private const string Client = "4915100000004";

        [Fact]
        public async Task WindowLimitAndPermissionQueries_TellCustomerMessagesFromStudioEntries()
        {
            // Every row's time is an offset from this one instant, so the expected values below
            // are the same offsets.
            var now = DateTime.UtcNow;
            await Save("text", "Hi studio", now.AddHours(-30), replied: null);
            await Save("call_permission_request", "Requested permission to call on air", now.AddDays(-3), replied: true);
            await Save("call_permission_reply", "Call permission declined", now.AddDays(-2), replied: null);
            await Save("interactive", "Voice Call • 2:05", now.AddDays(-1), replied: true);
            await Save("interactive", "Missed Call", now.AddHours(-2), replied: true);
            await Save("call_permission_request", "Requested permission to call on air", now.AddHours(-1), replied: true);

            // The window opens with the customer's last own message, not with studio entries.
            Assert.Equal(now.AddHours(-30), (await _db.GetLastInboundMessageTimeAsync(Client, Business)).Value, TimeSpan.FromSeconds(1));
            // The missed call at -2 h counts as customer contact, while the later permission
            // request at -1 h does not, so -2 h is returned.
            Assert.Equal(now.AddHours(-2), (await _db.GetLastCustomerContactTimeAsync(Client, Business)).Value, TimeSpan.FromSeconds(1));
            // Only the "Voice Call • 2:05" entry at -1 day counts as a connected call; the missed
            // call at -2 h is skipped, although it is newer.
            Assert.Equal(now.AddDays(-1), (await _db.GetLastConnectedCallTimeAsync(Client, Business)).Value, TimeSpan.FromSeconds(1));
            // Both permission requests, at -3 days and -1 h, fall after the -7 day cutoff.
            Assert.Equal(2, (await _db.GetCallPermissionRequestTimesSinceAsync(Client, Business, now.AddDays(-7))).Count);
            // With a -2 day cutoff, the -3 day request drops out and only the -1 h one is left.
            Assert.Single(await _db.GetCallPermissionRequestTimesSinceAsync(Client, Business, now.AddDays(-2)));
            Assert.Equal(now.AddHours(-1), (await _db.GetLastCallPermissionRequestTimeAsync(Client, Business)).Value, TimeSpan.FromSeconds(1));
            Assert.Equal("Call permission declined", (await _db.GetLastCallPermissionReplyAsync(Client, Business)).TextMessage);
            // The queries are scoped to the business number: the same client under another
            // business number has no inbound message, so the result is null.
            Assert.Null(await _db.GetLastInboundMessageTimeAsync(Client, "4930999999"));
        }

        /// <summary>
        /// Each row gets a fresh Guid as its message id, so the six saves never collide; only the
        /// type, text, Replied flag and creation time differ.
        /// </summary>
        private Task Save(string type, string text, DateTime created, bool? replied) =>
            _db.SaveWhatsAppMessageAsync(new ThMessage
            {
                MessageId = Guid.NewGuid().ToString(),
                BusinessNumber = Business,
                ClientNumber = Client,
                MessageType = type,
                TextMessage = text,
                Replied = replied,
                DateCreated = created
            });
    }
}
