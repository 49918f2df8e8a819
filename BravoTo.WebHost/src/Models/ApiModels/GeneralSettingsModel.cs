/*
 * Carries a single integer log level, with no range check.
 */
namespace BravoTo.WebHost.Models.ApiModels
{
    public class GeneralSettingsModel
    {
        public int LogLevel { get; set; }
    }
}
