/*
 * SQL server, database, user and SqlPasswordEnc for one studio, tagged with HybridDeviceId and
 * Studio.
 */
namespace BravoTo.Module.Configuration.Models
{
    public class CS_HybridDatabaseConnection
    {
        public string HybridDeviceId { get; set; }
        public int Studio { get; set; }
        public string SqlServer { get; set; }
        public string SqlDatabase { get; set; }
        public string SqlUser { get; set; }
        public string SqlPasswordEnc { get; set; }
    }
}
