/*
 * Describes one call-out entry, keyed by CallOutId and tied to a caller through CallerId.
 */
using System;

namespace BravoTo.Module.HybridDatabaseAccess.Models
{
    public class ThCallOut
    {
        public int CallOutId { get; set; }
        /// <summary>
        /// CallerId is a non-nullable int, so a new entry holds 0 here until it is assigned, unlike
        /// the nullable ids elsewhere in this class.
        /// </summary>
        public int CallerId { get; set; }
        public short? Position { get; set; }
        public short? DisplayPosition { get; set; }
        public string PartnerName { get; set; }
        public string Comment { get; set; }
        public DateTime? Time { get; set; }
        public string FourWire { get; set; }
        public byte? Hybrid { get; set; }
        public byte? AudioLine { get; set; }
        public byte? Feedback { get; set; }
        public byte? SystemIndex { get; set; }
    }
}
