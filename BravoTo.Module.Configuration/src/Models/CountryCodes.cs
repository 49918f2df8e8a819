/*
 * Pairs one dial code string with a country name.
 */
namespace BravoTo.Module.Configuration.Models
{
    public class CountryCodes
    {
        public string DialCode { get; set; }
        public string CountryName { get; set; }
    }
}
