/*
 * Holds one area code: its id, the code text, an optional country id, a nullable mobile flag and
 * stamp bytes.
 */
namespace BravoTo.Module.HybridDatabaseAccess.Models
{
    public class ThAreaCode
    {
        public int AreaCodeId { get; set; }
        public string AreaCode { get; set; }
        public int? CountryCodeId { get; set; }
        public bool? Mobile { get; set; }
        public byte[] SsmaTimeStamp { get; set; }
    }
}
