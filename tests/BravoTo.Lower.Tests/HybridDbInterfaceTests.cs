/*
 * Exercises HybridDbInterface on the in-memory SQLite database that SqliteHybridDbTests creates
 * anew for each test. The tests cover a connection check, the create-read-update-delete cycle of a
 * WebRtc entry, and saving, counting, searching and marking read of WhatsApp messages. All
 * messages share one business number, and the search cases show how the text and number filters
 * behave against recent, old and reply rows.
 */
using BravoTo.Module.HybridDatabaseAccess;
using BravoTo.Module.HybridDatabaseAccess.Models;
using Xunit;

namespace BravoTo.Lower.Tests
{
    public class HybridDbInterfaceTests : SqliteHybridDbTests
    {
        /// <summary>
        /// The business number given to every saved message and every query below.
        /// </summary>
        private const string Business = "4930123";

        [Fact]
        public async Task CheckConnection_TrueOnDatabase_FalseOnUnreachableServer()
        {
            Assert.True((await _db.CheckConnection()).Success);

            // Port 1 on loopback with a one-second connect timeout makes the check fail quickly;
            // CheckConnection reports Success false instead of throwing.
            var unreachable = new HybridDbInterface(
                "Server=tcp:127.0.0.1,1;Database=Hybrid;User Id=sa;Password=x;Encrypt=false;Connect Timeout=1");
            Assert.False((await unreachable.CheckConnection()).Success);
        }

        [Fact]
        public async Task WebRtcEntry_IsInsertedReadUpdatedAndDeleted()
        {
            var inserted = await _db.InsertWebRtcEntryAsync(new ThWebRtc
                { ClusterId = 1, DeviceName = "Hybrid 1", StudioIndex = 2, FullName = "Guest", Label = "Morning" });
            // The insert assigns a non-empty Guid to the returned entry.
            Assert.NotEqual(Guid.Empty, inserted.Id);
            // The id is compared as the database's text of the Guid: upper case on SQLite (SQL Server ignores case).
            var id = inserted.Id.ToString().ToUpperInvariant();

            Assert.Equal("Guest", (await _db.GetWebRtcEntry(id)).FullName);
            Assert.Single(await _db.GetWebRtcEntries());

            // The update applies the delegate to the stored row, and the next read sees the new
            // label.
            await _db.UpdateWebRtcEntryAsync(id, e => e.Label = "Evening");
            Assert.Equal("Evening", (await _db.GetWebRtcEntry(id)).Label);

            // Delete reports true for a row it removed and false once the id is gone, while Get
            // then returns null.
            Assert.True(await _db.DeleteWebRtcEntryAsync(id));
            Assert.Null(await _db.GetWebRtcEntry(id));
            Assert.False(await _db.DeleteWebRtcEntryAsync(id));
        }

        [Fact]
        public async Task WhatsAppMessages_AreSavedCountedSearchedAndMarkedRead()
        {
            await Save("m1", "491701234", "Anna", "Hello, 50%_off please");
            await Save("m2", "491701234", "Anna", "second");
            await Save("m3", "491705555", "Ben", "500 off");
            // m4 is thirty days old, outside the default seven-day listing, so only the number
            // search below finds it.
            await Save("m4", "491709999", "Old", "old one", DateTime.UtcNow.AddDays(-30));
            // A staff reply to m3, sent by Anna to Ben's number.
            await _db.SaveWhatsAppReplyAsync("m3", "Thanks Ben", "Anna", "491705555", Business);

            Assert.Equal(3, await _db.CountWhatsAppMessagesAsync("dev-1", 1, Business));
            // The staff's reply row does not lend its sender's name to the client.
            Assert.Equal("Ben", await _db.GetLatestClientNameAsync("491705555", Business));

            // Without a filter only the last seven days are listed, oldest first.
            var (recent, recentTotal) = await _db.GetWhatsAppMessagesAsync("dev-1", 1, Business);
            Assert.Equal(4, recentTotal);
            Assert.Equal("m1", recent[0].MessageId);

            // '%' and '_' in the search are literal, so "500 off" does not match.
            var (found, _) = await _db.GetWhatsAppMessagesAsync("dev-1", 1, Business, 0, 25, "50%_off", null);
            Assert.Equal("m1", Assert.Single(found).MessageId);
            // A number search is normalised and reaches past the seven days; staff names match no reply rows.
            (found, _) = await _db.GetWhatsAppMessagesAsync("dev-1", 1, Business, 0, 25, "+49 170-9999", null);
            Assert.Equal("m4", Assert.Single(found).MessageId);
            (found, _) = await _db.GetWhatsAppMessagesAsync("dev-1", 1, Business, 0, 25, "Anna", null);
            // Both of Anna's own messages, oldest first.
            Assert.Equal(new[] { "m1", "m2" }, found.Select(m => m.MessageId));

            // Only the messages of Anna's number are marked, so Ben's m3 stays unread.
            await _db.MarkWhatsAppMessagesAsReadAsync("491701234", Business);
            var (anna, _) = await _db.GetContactMessagesAsync("491701234", Business);
            Assert.All(anna, m => Assert.True(m.IsRead));
            var (ben, _) = await _db.GetContactMessagesAsync("491705555", Business);
            Assert.False(ben.First(m => m.MessageId == "m3").IsRead);
        }

        /// <summary>
        /// DateCreated defaults to the current UTC time; passing an earlier time places a message
        /// outside the seven days.
        /// </summary>
        private Task Save(string messageId, string client, string name, string text, DateTime? created = null) =>
            _db.SaveWhatsAppMessageAsync(new ThMessage
            {
                MessageId = messageId,
                BusinessNumber = Business,
                ClientNumber = client,
                ClientName = name,
                MessageType = "text",
                TextMessage = text,
                DateCreated = created ?? DateTime.UtcNow
            });
    }
}
