/*
 * Stores per-caller marker flags and a marker state, linked to a caller only through the nullable
 * CallerId.
 */
namespace BravoTo.Module.HybridDatabaseAccess.Models
{
    public class ThCallerFlags
    {
        public int FlagId { get; set; }
        public int? CallerId { get; set; }
        public bool? Marker1 { get; set; }
        public bool? Marker2 { get; set; }
        public short? MarkerState { get; set; }
        public byte[] SsmaTimeStamp { get; set; }
    }
}
