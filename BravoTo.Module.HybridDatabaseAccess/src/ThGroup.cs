/*
 * Named group with a description, a hide flag, stamp bytes and an optional caller id.
 */
namespace BravoTo.Module.HybridDatabaseAccess.Models
{
    public class ThGroup
    {
        public int GroupId { get; set; }
        public int? CallerId { get; set; }
        public string GroupName { get; set; }
        public string Description { get; set; }
        public bool? Hide { get; set; }
        public byte[] SsmaTimeStamp { get; set; }
    }
}
