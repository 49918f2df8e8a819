/*
 * Carries one call entry through public get/set properties only. Nearly every field is nullable,
 * so a missing value reads as null rather than zero.
 */
using System;

namespace BravoTo.Module.HybridDatabaseAccess.Models
{
    public class ThCallHistory
    {
        public int CallId { get; set; }
        public int? PhoneNumberId { get; set; }
        /// <summary>
        /// CallStart and CallEnd are set independently; nothing here checks that the end follows
        /// the start or works out a duration.
        /// </summary>
        public DateTime? CallStart { get; set; }
        public DateTime? CallEnd { get; set; }
        public byte? CallState { get; set; }
        public int? CallerId { get; set; }
        public string PhoneNumber { get; set; }
        public int? LineBit { get; set; }
        public byte? SystemIndex { get; set; }
        public short? Cause { get; set; }
        public string LineType { get; set; }
        public int? ConnectionType { get; set; }
        public string DisplayName { get; set; }
        public string CodecParameter { get; set; }
        public bool? DataPrivacy { get; set; }
        public int? FilterId { get; set; }
    }
}
