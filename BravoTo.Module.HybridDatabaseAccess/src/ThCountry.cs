/*
 * Country row: id, name, code and short name, each set independently.
 */
namespace BravoTo.Module.HybridDatabaseAccess.Models
{
    public class ThCountry
    {
        public int CountryCodeId { get; set; }
        public string Country { get; set; }
        public string CountryCode { get; set; }
        public string CountryShort { get; set; }
    }
}
