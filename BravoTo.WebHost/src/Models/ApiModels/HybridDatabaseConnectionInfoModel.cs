/*
 * Carries a device name and studio number together with the SQL server, database, user and
 * password, without validation.
 */
namespace BravoTo.WebHost.Models.ApiModels
{
    public class HybridDatabaseConnectionInfoModel
    {
        public string DeviceName { get; set; }
        public int Studio { get; set; }
        public string SqlServer { get; set; }
        public string SqlDatabase { get; set; }
        public string SqlUser { get; set; }
        public string SqlPassword { get; set; }
    }
}
