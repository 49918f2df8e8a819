/*
 * Phone number with an optional caller link. The raw text and the formatted text are separate
 * values, and neither is derived from the other here.
 */
using System;

namespace BravoTo.Module.HybridDatabaseAccess.Models
{
    public class ThPhoneNumber
    {
        public int PhoneNumberId { get; set; }
        public int? CallerId { get; set; }
        public string PhoneNumber { get; set; }
        public int? PhoneTypeId { get; set; }
        public string FormattedPhoneNumber { get; set; }
        public DateTime? LastInboundMessageAt { get; set; }

        public virtual ThCaller Caller { get; set; }
    }
}
