/*
 * Holds a user profile in which every field is a string, including UserId. There is no numeric id,
 * and any unset value reads as null.
 */
namespace BravoTo.Module.HybridDatabaseAccess.Models
{
    public class ThTeamsUser
    {
        public string UserId { get; set; }
        public string Email { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string DisplayName { get; set; }
        /// <summary>
        /// UserType is free text; nothing here enforces a set of allowed values.
        /// </summary>
        public string UserType { get; set; }
        public string JobTitle { get; set; }
        public string MobilePhone { get; set; }
        public string Organization { get; set; }
        public string CompanyName { get; set; }
        public string PostalCode { get; set; }
        public string City { get; set; }
        public string Country { get; set; }
        public string PreferredLanguage { get; set; }
    }
}
