/*
 * Describes one WhatsApp number: country, number, API key, the device and studio it belongs to,
 * and calling options with a permission template name and language.
 */
namespace BravoTo.WebHost.Models.ApiModels
{
    public class WhatsAppSettingsModel
    {
        public string CountryCode { get; set; }
        public string WhatsAppNumber { get; set; }
        public string CountryName { get; set; }
        public string ApiKey { get; set; }
        public string DeviceId { get; set; }
        public int Studio { get; set; }
        public string DeviceName { get; set; }
        /// <summary>
        /// Starts as active unless it is set otherwise.
        /// </summary>
        public bool IsActive { get; set; } = true;
        public bool CallingEnabled { get; set; }
        public string CallPermissionTemplateName { get; set; }
        public string CallPermissionTemplateLanguage { get; set; }
    }
}
