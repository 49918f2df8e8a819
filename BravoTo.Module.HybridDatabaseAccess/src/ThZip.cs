/*
 * Zip code row: its id, the code text and an optional city id.
 */
namespace BravoTo.Module.HybridDatabaseAccess.Models
{
    public class ThZip
    {
        public int Zipid { get; set; }
        public string Zip { get; set; }
        public int? CityId { get; set; }
    }
}
