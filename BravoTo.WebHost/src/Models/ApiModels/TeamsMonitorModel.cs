/*
 * Groups the results of checking a Teams setup: connection info from the core models with a list
 * of results for each bot registration. A separate class holds the outcome of the connection
 * checks for server URL, certificate and media address.
 */
using System.Collections.Generic;
using BravoTo.Module.Core.Models;

namespace BravoTo.WebHost.Models.ApiModels
{
    public class TeamsMonitorModel
    {
        public MsTeamsConfigInfo ConnectionInfo { get; set; }
        public List<TeamsMonitorBotRegistrationModel> BotRegistrations { get; set; }
    }

    public class TeamsMonitorConnectionSettingsModel
    {
        public bool ServerUrlValid { get; set; }
        public Module.Common.Models.CertificateInfo CertValidationResult { get; set; }
        public bool MediaAddressValid { get; set; }
    }

    public class TeamsMonitorBotRegistrationModel
    {
        /// <summary>
        /// IsValid and ErrorMessage carry the check result, and the fields below identify the
        /// registration it belongs to.
        /// </summary>
        public bool IsValid { get; set; }
        public string ErrorMessage { get; set; }

        // MSTeamsBotRegistration
        public string Name { get; set; }
        public string DeviceName { get; set; }
        public int Studio { get; set; }
        public string DeviceId { get; set; }
        public string AppId { get; set; }
    }
}
