/*
 * Keyword entry with a hide flag and stamp bytes.
 */
namespace BravoTo.Module.HybridDatabaseAccess.Models
{
    public class ThKeyword
    {
        public int KeywordId { get; set; }
        public string Keyword { get; set; }
        public bool? Hide { get; set; }
        public byte[] SsmaTimeStamp { get; set; }
    }
}
