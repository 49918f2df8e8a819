/*
 * Carries the name, app and tenant ids, app secret and Teams user mail of one bot registration,
 * without any checks.
 */
namespace BravoTo.WebHost.Models.ApiModels
{
    public class TeamsBotRegistrationModel
    {
        public string Name { get; set; }
        public string AppId { get; set; }
        public string TenantId { get; set; }
        public string AppSecret { get; set; }
        public string TeamsUserMail { get; set; }
    }
}
