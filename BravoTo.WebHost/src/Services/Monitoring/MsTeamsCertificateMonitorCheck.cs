/*
 * Reports the state of the Microsoft Teams connection certificate as a single result without
 * instance key, or no result at all. Nothing is reported when the MicrosoftTeams feature is off,
 * or when the stored Teams monitor lists no error other than ConnectingNotPossible. Configuration
 * errors other than CertificateInvalid give a Critical result. Otherwise the certificate is looked
 * up: a missing one gives a Warning, and a found one gives a result with the days left until
 * NotAfter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using BravoTo.Module.Core.Models;
using BravoTo.WebHost.Services.Configuator;
using Microsoft.FeatureManagement;

namespace BravoTo.WebHost.Services.Monitoring
{
    public class MsTeamsCertificateMonitorCheck : IMonitorCheck
    {
        /// <summary>
        /// At 7 or fewer days left, or once expired, the result is Critical; above that it is a
        /// Warning with no upper cut-off, which MonitoringService repeats weekly.
        /// </summary>
        private const int CriticalThresholdDays = 7;

        private readonly ICollaborationServerConfiguration _config;
        private readonly MsTeamsCertificateValidator _certificateValidator;
        private readonly IFeatureManager _featureManager;

        public MsTeamsCertificateMonitorCheck(
            ICollaborationServerConfiguration config,
            MsTeamsCertificateValidator certificateValidator,
            IFeatureManager featureManager)
        {
            _config = config;
            _certificateValidator = certificateValidator;
            _featureManager = featureManager;
        }

        public string Key => "MsTeamsCertificate";

        public string DisplayName => "Microsoft Teams Certificate";

        public async Task<IEnumerable<MonitorCheckResult>> CheckAsync()
        {
            bool teamsFeatureActive = await _featureManager.IsEnabledAsync("MicrosoftTeams");
            if (!teamsFeatureActive)
            {
                return Enumerable.Empty<MonitorCheckResult>();
            }

            var teamsMonitor = await _config.GetTeamsMonitor();
            // A missing monitor or connection info counts as an empty list; Distinct drops
            // duplicates before the list reaches the message helper.
            var configErrors = (teamsMonitor?.ConnectionInfo?.ConfigErrors ?? new List<MsTeamsConfigErrorCode>()).Distinct().ToList();
            // An empty list, or one holding only ConnectingNotPossible, returns no result, which
            // lets MonitoringService clear this check's stored state.
            bool configCheckDone = configErrors.Any(err => err != MsTeamsConfigErrorCode.ConnectingNotPossible);
            if (!configCheckDone)
            {
                return Enumerable.Empty<MonitorCheckResult>();
            }

            var connectionSettings = _config.GetTeamsConnectionSettings();

            // E.g. {ConnectingNotPossible, CertificateInvalid} goes on to the certificate lookup,
            // while CertificateInvalid together with any other code returns Critical.
            bool anyConfigError = configErrors.Any(err =>
                err != MsTeamsConfigErrorCode.ConnectingNotPossible &&
                err != MsTeamsConfigErrorCode.CertificateInvalid);
            if (anyConfigError)
            {
                return new[]
                {
                    new MonitorCheckResult
                    {
                        Level = MonitorAlertLevel.Critical,
                        Message = MsTeamsConfigErrorMessageHelper.GetMessage(configErrors, connectionSettings?.Certificate, connectionSettings?.MediaFqdn),
                    }
                };
            }

            // Reached only when CertificateInvalid is the sole error besides
            // ConnectingNotPossible.
            var certificate = _certificateValidator.GetCertificate(connectionSettings?.Certificate);
            if (certificate == null)
            {
                return new[]
                {
                    new MonitorCheckResult
                    {
                        Level = MonitorAlertLevel.Warning,
                        Message = MsTeamsConfigErrorMessageHelper.GetMessage(configErrors, connectionSettings?.Certificate, connectionSettings?.MediaFqdn),
                    }
                };
            }

            // The cast truncates toward zero: 7.9 days left gives 7 (Critical), 1.5 days past
            // NotAfter gives -1 ("expired 1 day(s) ago"), and less than a full day on either side
            // gives 0 with the "will expire in 0 day(s)" text.
            int daysLeftToValid = (int)(certificate.NotAfter - DateTime.Now).TotalDays;
            return new[]
            {
                new MonitorCheckResult
                {
                    Level = daysLeftToValid <= CriticalThresholdDays ? MonitorAlertLevel.Critical : MonitorAlertLevel.Warning,
                    Message = daysLeftToValid < 0
                        ? $"Your Microsoft Teams certificate expired {Math.Abs(daysLeftToValid)} day(s) ago on {certificate.NotAfter:d}."
                        : $"Your Microsoft Teams certificate will expire in {daysLeftToValid} day(s) on {certificate.NotAfter:d}.",
                }
            };
        }
    }
}
