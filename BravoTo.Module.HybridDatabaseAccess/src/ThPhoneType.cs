/*
 * Names a phone type and gives its optional connection, codec and data rate settings as integers.
 */
namespace BravoTo.Module.HybridDatabaseAccess.Models
{
    public class ThPhoneType
    {
        public int PhoneTypeId { get; set; }
        public string PhoneType { get; set; }
        public int? ConnectionType { get; set; }
        public int? CodecParameter { get; set; }
        public int? DataRate { get; set; }
        public int? CodecFeature { get; set; }
    }
}
