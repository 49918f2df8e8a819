/*
 * Has the same four properties as ThContentFilter but is its own type, with no shared base class.
 */
namespace BravoTo.Module.HybridDatabaseAccess.Models
{
    public class ThContentFilterOutdated
    {
        public int FilterId { get; set; }
        public string Title { get; set; }
        public string LoginName { get; set; }
        public byte[] PasswordHash { get; set; }
    }
}
