/*
 * Competition class that shares its first fields with ThCompetition but has no status, event,
 * layout or filter fields; it adds a nullable Hide flag.
 */
namespace BravoTo.Module.HybridDatabaseAccess.Models
{
    public class ThCompetetionX
    {
        public int CompetitionId { get; set; }
        public string Description { get; set; }
        public string Prize { get; set; }
        public decimal? PrizeValue { get; set; }
        public short? PrizeQuantity { get; set; }
        public short? CountAvailable { get; set; }
        public string RadioProgram { get; set; }
        public string ResponsiblePerson { get; set; }
        public bool? Hide { get; set; }
        public byte[] SsmaTimeStamp { get; set; }
    }
}
