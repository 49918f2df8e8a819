/*
 * City row: its id, its name and an optional area code id.
 */
namespace BravoTo.Module.HybridDatabaseAccess.Models
{
    public class ThCity
    {
        public int CityId { get; set; }
        public string City { get; set; }
        public int? AreaCodeId { get; set; }
    }
}
