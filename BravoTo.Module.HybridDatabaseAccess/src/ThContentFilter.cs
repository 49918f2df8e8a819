/*
 * Content filter with a title, a login name and password hash bytes.
 */
namespace BravoTo.Module.HybridDatabaseAccess.Models
{
    public class ThContentFilter
    {
        public int FilterId { get; set; }
        public string Title { get; set; }
        public string LoginName { get; set; }
        public byte[] PasswordHash { get; set; }
    }
}
