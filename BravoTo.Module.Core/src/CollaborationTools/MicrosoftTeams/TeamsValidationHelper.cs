/*
 * Static checks for Teams settings. CheckIfConnectionSettingsHaveCorrectForm and
 * CheckIfTeamsBotRegistrationSettingsHaveCorrectForm validate only the form of the fields.
 * CheckServerUrl makes a live POST, and IsPortAvailable scans the local machine's active sockets.
 * ValidateBotRegistrationSettings first removes the record that has the same RegistrationId from
 * the existing set, so re-saving a registration does not collide with itself. It then checks the
 * device through IsHybridDeviceAllowed and the app ID through AppIdAlreadyUsed, in that order, so
 * a device conflict is reported before a duplicate app ID.
 */
using BravoTo.Module.Core.Models;
using BravoTo.Module.Core.Models.Teams;
using Serilog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Threading.Tasks;

namespace BravoTo.Module.Core.CollaborationTools.MicrosoftTeams
{
    public static class TeamsValidationHelper
    {
        public static bool CheckIfConnectionSettingsHaveCorrectForm(MsTeamsConfig settings)
        {
            if (settings == null)
            {
                return false;
            }

            // ServerUrl is only tested for null here; whether it answers is left to
            // CheckServerUrl.
            return settings.ServerUrl != null &&
                   !string.IsNullOrEmpty(settings.CertificateThumbprint) &&
                   !string.IsNullOrEmpty(settings.MediaFqdn) &&
                   IsValidPort(settings.InternalMediaPort) &&
                   IsValidPort(settings.PublicMediaPort);
        }

        public static bool IsValidPort(int port)
        {
            // Accepts 0 through 65535 inclusive, so 0 passes and 65536 fails.
            return port >= 0 && port <= 0xFFFF;
        }

        public static bool CheckCertificateName(string certificateName, string computerName)
        {
            // Lowercasing both strings makes the match case-insensitive. The certificate name acts
            // as the wildcard pattern, so "*.lab.local" matches "PC1.lab.local". A null argument
            // throws here.
            certificateName = certificateName.ToLower();
            computerName = computerName.ToLower();

            return WildcardCompareHelper.IsMatch(computerName, certificateName, '?', '*');
        }

        public static async Task<bool> CheckServerUrl(Uri url, int timeOutSeconds, ILogger logger = null)
        {
            if (url == null)
            {
                return false;
            }

            using (HttpClient client = new HttpClient())
            {
                // The timeout is in seconds; for example, 5 gives a 5-second limit on the whole
                // POST.
                client.Timeout = TimeSpan.FromSeconds(timeOutSeconds);

                try
                {
                    HttpContent httpContent = new StringContent(string.Empty);

                    // The POST has an empty body and only a 200 counts as success. Other statuses
                    // return false without logging, and only exceptions are logged.
                    return (await client.PostAsync(url.AbsoluteUri, httpContent)).StatusCode == HttpStatusCode.OK;
                }
                catch (Exception ex)
                {
                    logger?.Debug(ex, "URL check of address {url} failed: {message}", url.ToString(), ex.Message);
                }
            }

            return false;
        }

        public static bool CheckIfTeamsBotRegistrationSettingsHaveCorrectForm(TeamsBotRegistrationSettings settings)
        {
            if (settings == null)
            {
                return false;
            }

            if (string.IsNullOrEmpty(settings.Name) ||
                string.IsNullOrEmpty(settings.TeamsUserMail) ||
                settings.BotSettings == null ||
                settings.DeviceSpec == null)
            {
                return false;
            }

            // AppId and TenantId must parse as GUIDs, while AppSecret only has to be non-empty.
            if (!Guid.TryParse(settings.BotSettings.AppId, out _) ||
                !Guid.TryParse(settings.BotSettings.TenantId, out _) ||
                string.IsNullOrEmpty(settings.BotSettings.AppSecret))
            {
                return false;
            }

            if (string.IsNullOrEmpty(settings.DeviceSpec.Name) ||
                settings.DeviceSpec.Studio < 0)
            {
                return false;
            }

            return true;
        }

        public static UpdateMsTeamsBotErrorCode ValidateBotRegistrationSettings(
            TeamsBotRegistrationSettings settings, IEnumerable<TeamsBotRegistrationSettings> existingRegistrationSettings)
        {
            if (settings == null || existingRegistrationSettings == null)
            {
                return UpdateMsTeamsBotErrorCode.EMPTY_SETTINGS;
            }

            if (settings.BotSettings == null || settings.DeviceSpec == null)
            {
                return UpdateMsTeamsBotErrorCode.EMPTY_SETTINGS;
            }

            // These queries are lazy and are enumerated separately by each check below.
            var existingWithoutCurrent = existingRegistrationSettings.Where(r => r.RegistrationId != settings.RegistrationId);
            var existingDevices = existingWithoutCurrent.Select(r => r.DeviceSpec);
            var existingAppIds = existingWithoutCurrent.Select(r => r.BotSettings.AppId);

            if (!IsHybridDeviceAllowed(settings.DeviceSpec, existingDevices))
            {
                return UpdateMsTeamsBotErrorCode.INVALID_DEVICE_SETTINGS;
            }

            if (AppIdAlreadyUsed(settings.BotSettings.AppId, existingAppIds))
            {
                return UpdateMsTeamsBotErrorCode.APP_ID_ALREADY_USED;
            }

            return UpdateMsTeamsBotErrorCode.NO_ERROR;
        }

        public static bool IsHybridDeviceAllowed(HybridStudioInfo newDevice, IEnumerable<HybridStudioInfo> existingDevices)
        {
            // Name comparison uses string.Equals, so it is ordinal and case-sensitive.
            var collidingDevices = existingDevices.Where(d => d.Name.Equals(newDevice.Name));

            if (!collidingDevices.Any())
            {
                return true;
            }

            // A name can be shared only if every existing device with that name has a different
            // non-zero Studio and the new Studio is non-zero. For example, new ("A",2) against
            // ("A",1) is allowed, while ("A",2) against ("A",2) or ("A",0) is rejected.
            return collidingDevices.All(d => d.Studio != newDevice.Studio && d.Studio != 0 && newDevice.Studio != 0);
        }

        public static bool IsPortAvailable(int port)
        {
            List<int> portList = new List<int>();

            IPGlobalProperties ipGlobalProperties = IPGlobalProperties.GetIPGlobalProperties();
            TcpConnectionInformation[] tcpConnections = ipGlobalProperties.GetActiveTcpConnections();
            // Gathers the local ports of active TCP connections, TCP listeners and UDP listeners.
            // The port counts as unavailable if it appears in any of them. The result is a
            // snapshot taken at the moment of the call.
            portList.AddRange(tcpConnections.Select((TcpConnectionInformation c) => c.LocalEndPoint.Port));
            IPEndPoint[] activeTcpListeners = ipGlobalProperties.GetActiveTcpListeners();
            portList.AddRange(activeTcpListeners.Select((IPEndPoint e) => e.Port));
            IPEndPoint[] activeUdpListeners = ipGlobalProperties.GetActiveUdpListeners();
            portList.AddRange(activeUdpListeners.Select((IPEndPoint e) => e.Port));

            foreach (int currPort in portList)
            {
                if (currPort == port)
                {
                    return false;
                }
            }

            return true;
        }

        private static bool AppIdAlreadyUsed(string newAppId, IEnumerable<string> existingAppIds)
        {
            // Uses default string equality, which is case-sensitive, so app IDs that differ only
            // in letter case count as different.
            return existingAppIds.Contains(newAppId);
        }
    }
}
