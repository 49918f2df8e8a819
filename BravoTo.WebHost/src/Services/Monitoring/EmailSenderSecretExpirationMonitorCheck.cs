/*
 * Produces expiration alerts for the client secrets of email senders: one per studio of each
 * hybrid device, plus the sender used for monitoring alerts. For every configured expiration date
 * it calls EvaluateExpiration. That returns nothing when more than 30 days remain, a Critical
 * result within 7 days or after expiry, and a Warning otherwise. Each result carries its own
 * instance key, so MonitoringService tracks and resends alerts per studio and for the monitoring
 * sender separately.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using BravoTo.WebHost.Services.Configuator;
using BravoTo.WebHost.Services.StatusInfo;

namespace BravoTo.WebHost.Services.Monitoring
{
    public class EmailSenderSecretExpirationMonitorCheck : IMonitorCheck
    {
        /// <summary>
        /// Days above this produce no result; 30 days or fewer produce a Warning unless the
        /// critical threshold also applies.
        /// </summary>
        private const int WarningThresholdDays = 30;
        /// <summary>
        /// Seven days or fewer, including any negative count for an already expired secret, raise
        /// the level to Critical.
        /// </summary>
        private const int CriticalThresholdDays = 7;

        private readonly ICollaborationServerConfiguration _config;
        private readonly ICollaborationServerHybridDeviceStatusInfo _hybridDeviceStatusInfo;

        public EmailSenderSecretExpirationMonitorCheck(
            ICollaborationServerConfiguration config,
            ICollaborationServerHybridDeviceStatusInfo hybridDeviceStatusInfo)
        {
            _config = config;
            _hybridDeviceStatusInfo = hybridDeviceStatusInfo;
        }

        public string Key => "EmailSenderSecretExpiration";

        public string DisplayName => "Email Sender Secret";

        public async Task<IEnumerable<MonitorCheckResult>> CheckAsync()
        {
            var results = new List<MonitorCheckResult>();
            // One timestamp serves every evaluation of this run, so all results count days from
            // the same day.
            var today = DateTime.UtcNow;

            // Check email sender of each hybrid device studio
            var devices = await _hybridDeviceStatusInfo.GetHybridDeviceInfos();
            foreach (var device in devices)
            {
                // Studios are numbered from 1 to StudioCount; a count of zero produces no lookups
                // for that device.
                for (int studioNr = 1; studioNr <= device.DeviceInfos.StudioCount; studioNr++)
                {
                    var emailConfig = await _config.GetEmailSenderConfig(device.HybridDeviceId, studioNr);
                    // A missing config, or one without an expiration date, yields no result, which
                    // also lets MonitoringService clear any stored state for that instance.
                    if (emailConfig?.ExpirationDate != null)
                    {
                        // Device id 42 and studio 2 give the instance key "42:2", which
                        // MonitoringService stores as "EmailSenderSecretExpiration|42:2".
                        var result = EvaluateExpiration(
                            emailConfig.ExpirationDate.Value,
                            today,
                            instanceKey: $"{device.HybridDeviceId}:{studioNr}",
                            instanceDisplayName: $"{device.DeviceName} Studio {studioNr}",
                            subjectPhrase: $"The email sender client secret for {device.DeviceName} Studio {studioNr}");
                        if (result != null)
                        {
                            results.Add(result);
                        }
                    }
                }
            }

            // Check monitoring alert email sender
            var monitoringSettings = await _config.GetMonitoringSettings();
            if (monitoringSettings?.EmailSender?.ExpirationDate != null)
            {
                var result = EvaluateExpiration(
                    monitoringSettings.EmailSender.ExpirationDate.Value,
                    today,
                    instanceKey: "MonitoringSender",
                    instanceDisplayName: "Monitoring Alert Email Sender",
                    subjectPhrase: "The Monitoring alert email sender's client secret");
                if (result != null)
                {
                    results.Add(result);
                }
            }

            return results;
        }

        private static MonitorCheckResult EvaluateExpiration(DateTime expirationDate, DateTime today,
            string instanceKey, string instanceDisplayName, string subjectPhrase)
        {
            // Only calendar dates are compared, so the time of day is ignored: a secret expiring
            // on the 20th, checked on the 10th, gives 10.
            int daysToExpire = (int)(expirationDate.Date - today.Date).TotalDays;
            if (daysToExpire > WarningThresholdDays)
            {
                return null;
            }
            // Past dates show the absolute count: -3 gives "expired 3 day(s) ago".
            string message = daysToExpire < 0
                ? $"{subjectPhrase} expired {Math.Abs(daysToExpire)} day(s) ago on {expirationDate:dd-MM-yyyy}."
                : $"{subjectPhrase} expires in {daysToExpire} day(s) on {expirationDate:dd-MM-yyyy}.";
            // Level example: 10 days left gives Warning, 5 gives Critical, and -3 gives Critical.
            return new MonitorCheckResult
            {
                InstanceKey = instanceKey,
                InstanceDisplayName = instanceDisplayName,
                Level = daysToExpire <= CriticalThresholdDays ? MonitorAlertLevel.Critical : MonitorAlertLevel.Warning,
                Message = message,
            };
        }
    }
}
