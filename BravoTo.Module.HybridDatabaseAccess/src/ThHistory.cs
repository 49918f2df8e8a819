/*
 * Holds one history entry for a caller. It combines call notes, prize and competition details,
 * noted state and studio placement. Every field except HistoryId is nullable, so an unset value
 * reads as null.
 */
using System;

namespace BravoTo.Module.HybridDatabaseAccess.Models
{
    public class ThHistory
    {
        public int HistoryId { get; set; }
        public int? CallerId { get; set; }
        public DateTime? EntryDateTime { get; set; }
        public int? KeywordId { get; set; }
        public string Headline { get; set; }
        public string Subject { get; set; }
        public byte? Mood { get; set; }
        public byte? Rating { get; set; }
        public string CurrentLocation { get; set; }
        public string Prize { get; set; }
        /// <summary>
        /// PrizeValue is a decimal, so amounts keep exact decimal digits rather than taking binary
        /// floating-point rounding.
        /// </summary>
        public decimal? PrizeValue { get; set; }
        public byte? PrizeState { get; set; }
        public int? CompetitionId { get; set; }
        public byte[] SsmaTimeStamp { get; set; }
        public int? ShowProfileId { get; set; }
        public string Topic { get; set; }
        public bool? Noted { get; set; }
        public short? NotedState { get; set; }
        public byte? NotedOrder { get; set; }
        public int? NotedPhoneNumberId { get; set; }
        public byte? NotedClientId { get; set; }
        public byte? SystemIndex { get; set; }
        public int? StudioLineBits { get; set; }
        public byte? Studio { get; set; }
        public string Accompaniment { get; set; }
        /// <summary>
        /// This is a byte, so a ticket count cannot go above 255. Assigning a larger int needs an
        /// explicit cast, which wraps in an unchecked context and throws in a checked one.
        /// </summary>
        public byte? NoOfTickets { get; set; }
        public byte? StudioId { get; set; }
        public DateTime? PrizeSent { get; set; }
        public string PrizeSentBy { get; set; }
        public int? WinnerReference { get; set; }
    }
}
