/*
 * Holds a caller's personal, address, social, banking and free-form fields, plus two collections
 * of related messages and phone numbers. Both collections start as empty instances when the object
 * is built, so code can add to them without a null check unless something later sets them to null.
 * The class has no logic. Adding a message or number to a collection does not set that item's
 * Caller or CallerId, so whoever builds the object graph must set both sides.
 */
using System;
using System.Collections.Generic;

namespace BravoTo.Module.HybridDatabaseAccess.Models
{
    public class ThCaller
    {
        /// <summary>
        /// A property initializer fills this with a List, and it runs before the constructor body.
        /// </summary>
        public virtual ICollection<ThMessage> ThMessages { get; set; } = new List<ThMessage>();

        public ThCaller()
        {
            // ThPhoneNumber defines no equality of its own, so this HashSet compares by reference
            // and only refuses the same phone-number object twice.
            ThPhoneNumber = new HashSet<ThPhoneNumber>();
        }

        public int CallerId { get; set; }
        public string LastName { get; set; }
        public string FirstName { get; set; }
        public byte? Gender { get; set; }
        public DateTime? Birthday { get; set; }
        public short? Age { get; set; }
        public string Title { get; set; }
        public string Job { get; set; }
        public bool? Vip { get; set; }
        public bool? DataPrivacy { get; set; }
        public bool? Blocked { get; set; }
        /// <summary>
        /// Blocked and BlockedEndDateTime are separate values; nothing here clears Blocked once the
        /// end time has passed.
        /// </summary>
        public DateTime? BlockedEndDateTime { get; set; }
        public DateTime? LastChange { get; set; }
        public string Street { get; set; }
        public int? Zipid { get; set; }
        public int? CityId { get; set; }
        public string Email { get; set; }
        public string Facebook { get; set; }
        public string Twitter { get; set; }
        public string Url { get; set; }
        public DateTime? LockedUntil { get; set; }
        public string LockedBy { get; set; }
        public string Remark { get; set; }
        public int? Idextern { get; set; }
        public DateTime? LastChangeExtern { get; set; }
        public string Field0 { get; set; }
        public string Field1 { get; set; }
        public string Field2 { get; set; }
        public string Field3 { get; set; }
        public string Field4 { get; set; }
        public bool? Field5 { get; set; }
        public bool? Field6 { get; set; }
        public bool? Field7 { get; set; }
        public bool? Field8 { get; set; }
        public bool? Field9 { get; set; }
        public byte[] SsmaTimeStamp { get; set; }
        public string Remark2 { get; set; }
        public string District { get; set; }
        public bool? Anonym { get; set; }
        public string BankAccount { get; set; }
        public string Bic { get; set; }
        public string BankName { get; set; }
        public int? CountryCodeId { get; set; }
        public int? KeywordId { get; set; }
        public byte? BlockType { get; set; }
        public string UserField0 { get; set; }
        public string UserField1 { get; set; }
        public string UserField2 { get; set; }
        public string UserField3 { get; set; }
        public string UserField4 { get; set; }
        public string Guidextern { get; set; }
        public int? FilterId { get; set; }

        public virtual ICollection<ThPhoneNumber> ThPhoneNumber { get; set; }
    }
}
