/*
 * A flat record of one Teams user's directory details: ids, names, contact fields, organisation,
 * location, user type and preferred language. Every field is a string, and none is required or
 * validated.
 */
namespace BravoTo.WebHost.Models.ApiModels
{
    public class TeamsUserModel
    {
        public string UserId { get; set; }
        public string TenantId { get; set; }
        public string Email { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string DisplayName { get; set; }
        public string PrincipalName { get; set; }
        public string JobTitle { get; set; }
        public string MobilePhone { get; set; }
        public string TenantName { get; set; }
        public string CompanyName { get; set; }
        public string PostalCode { get; set; }
        public string City { get; set; }
        public string Country { get; set; }
        public string UserType { get; set; }
        public string PreferredLanguage { get; set; }
    }
}
