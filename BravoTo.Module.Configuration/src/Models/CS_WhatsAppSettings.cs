/*
 * One WhatsApp number for one studio of one hybrid device, with country data, API key, calling
 * options and a call permission template name and language.
 */
namespace BravoTo.Module.Configuration.Models
{
    public class CS_WhatsAppSettings
    {
        public string HybridDeviceId { get; set; }
        public int Studio { get; set; }
        public string CountryCode { get; set; }
        public string WhatsAppNumber { get; set; }
        public string CountryName { get; set; }
        public string ApiKey { get; set; }
        /// <summary>
        /// IsActive starts as true on a new instance, while CallingEnabled starts as false.
        /// </summary>
        public bool IsActive { get; set; } = true;
        public bool CallingEnabled { get; set; }
        public string CallPermissionTemplateName { get; set; }
        public string CallPermissionTemplateLanguage { get; set; }
    }
}
