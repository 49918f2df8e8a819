/*
 * The result of a phone number lookup: the number, a name and whether it was found.
 */
namespace BravoTo.WebHost.Models.ApiModels
{
    public class WhatsAppUserSearchResultModel
    {
        public string PhoneNumber { get; set; }
        public string Name { get; set; }
        public bool Found { get; set; }
    }
}
