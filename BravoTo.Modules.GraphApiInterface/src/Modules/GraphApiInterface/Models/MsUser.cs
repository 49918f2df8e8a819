/*
 * Directory user as mapped by GraphApiClient.ParseUser. TenantId comes from the client's
 * configuration rather than the user record, and IsGuest is true only when UserType is exactly
 * "Guest". GetUsers returns only users whose Mail is non-empty.
 */
namespace BravoTo.Modules.GraphApiInterface.Models
{
    public class MsUser
    {
        public string Id { get; set; }

        public string TenantId { get; set; }

        public string? GivenName { get; set; }
        public string? JobTitle { get; set; }
        public string? Mail { get; set; }
        public string? MobilePhone { get; set; }
        public string? City { get; set; }
        public string? CompanyName { get; set; }
        public string? Country { get; set; }
        public string? DisplayName { get; set; }
        public string? UserType { get; set; }
        public string? UserPrincipalName { get; set; }
        public string? PostalCode { get; set; }
        public string? PreferredLanguage { get; set; }
        public string? SurName { get; set; }

		public bool IsGuest { get; set; }
	}
}
