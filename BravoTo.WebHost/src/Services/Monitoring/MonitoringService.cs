/*
 * Runs every registered IMonitorCheck once right after construction, then daily at 06:00 local
 * time on a one-shot timer that is rearmed after each firing. A run does nothing unless monitoring
 * settings exist and are enabled, then evaluates the checks one after another. For each check,
 * results are keyed by check key plus instance key, and stored notification states for instances
 * no longer reported are cleared. Each result is compared with its stored last level and send time
 * to decide whether to log and email it again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using BravoTo.Module.Configuration.Models;
using BravoTo.Module.Core.Models;
using BravoTo.Module.Core.Services.Email;
using BravoTo.WebHost.Models.ApiModels;
using BravoTo.WebHost.Services.Configuator;
using Serilog;

namespace BravoTo.WebHost.Services.Monitoring
{
    public class MonitoringService : IDisposable
    {
        /// <summary>
        /// An unchanged level is repeated only after these intervals, weekly for a Warning and
        /// daily for a Critical; a level change alerts at once.
        /// </summary>
        static readonly TimeSpan WarningResendInterval = TimeSpan.FromDays(7);
        static readonly TimeSpan CriticalResendInterval = TimeSpan.FromDays(1);
        /// <summary>
        /// Local time of day, added to DateTime.Now.Date in ScheduleNextRun.
        /// </summary>
        static readonly TimeSpan DailyRunTime = new TimeSpan(6, 0, 0); // 06:00

        readonly IEnumerable<IMonitorCheck> _checks;
        readonly ICollaborationServerConfiguration _config;
        readonly ILogger _logger;
        readonly System.Timers.Timer _timer;

        public MonitoringService(IEnumerable<IMonitorCheck> checks, ICollaborationServerConfiguration config, ILogger logger)
        {
            _checks = checks;
            _config = config;
            _logger = logger;
            // One-shot timer: each elapse computes a fresh interval toward the next 06:00, so the
            // run time does not drift with how long runs take.
            _timer = new System.Timers.Timer { AutoReset = false };
            _timer.Elapsed += OnTimerElapsed;
            ScheduleNextRun();
            // The first run starts in the background right away, independent of the 06:00 schedule
            // set just before; RunChecksAsync catches its own exceptions.
            _ = Task.Run(RunChecksAsync);
        }

        public void Dispose()
        {
            _timer.Elapsed -= OnTimerElapsed;
            _timer.Stop();
            _timer.Dispose();
        }

        void ScheduleNextRun()
        {
            var now = DateTime.Now;
            var nextRun = now.Date + DailyRunTime;
            // At or after 06:00 the target moves to tomorrow: at 07:30 the interval is 22.5 hours,
            // 81,000,000 ms; at 05:00 it stays today, one hour away.
            if (nextRun <= now)
            {
                nextRun = nextRun.AddDays(1);
            }
            _timer.Interval = (nextRun - now).TotalMilliseconds;
            _timer.Start();
        }

        void OnTimerElapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            // Checks start without awaiting and the timer is rearmed at once, so scheduling does
            // not wait on the run.
            _ = Task.Run(RunChecksAsync);
            ScheduleNextRun();
        }

        async Task RunChecksAsync()
        {
            try
            {
                MonitoringSettingsModel settings = await _config.GetMonitoringSettings();
                // Settings are read anew each run, so enabling or disabling takes effect at the
                // next run; missing settings count as disabled.
                if (settings == null || !settings.Enabled)
                {
                    return;
                }

                // Sequential; EvaluateCheckAsync catches a failing CheckAsync, so one broken check
                // does not stop the rest.
                foreach (IMonitorCheck check in _checks)
                {
                    await EvaluateCheckAsync(check, settings);
                }
            }
            catch (Exception e)
            {
                // Anything not caught further down, such as a failure reading settings or
                // notification states, ends this cycle here with a warning; the timer still fires
                // for the next day.
                _logger.Warning(e, "Monitoring service check cycle failed.");
            }
        }

        async Task EvaluateCheckAsync(IMonitorCheck check, MonitoringSettingsModel settings)
        {
            List<MonitorCheckResult> results;
            try
            {
                IEnumerable<MonitorCheckResult> checkResults = await check.CheckAsync();
                // A null result set is treated as no findings, which clears every stored state of
                // this check below.
                results = (checkResults ?? Enumerable.Empty<MonitorCheckResult>()).ToList();
            }
            catch (Exception e)
            {
                // Returning before the stale cleanup keeps the stored states, so one failing run
                // does not make later results count as level changes and alert again.
                _logger.Warning(e, "Monitor check {CheckKey} failed to run.", check.Key);
                return;
            }

            // Composite keys of everything still reported; stored states of the same check missing
            // here are treated as resolved.
            var currentCompositeKeys = new HashSet<string>(results.Select(r => BuildCompositeKey(check.Key, r.InstanceKey)));
            await ClearStaleInstanceStatesAsync(check.Key, currentCompositeKeys);

            foreach (MonitorCheckResult result in results)
            {
                await EvaluateResultAsync(check, result, settings);
            }
        }

        async Task ClearStaleInstanceStatesAsync(string checkKey, HashSet<string> currentCompositeKeys)
        {
            var states = await _config.GetAllMonitoringNotificationStates();
            // Matches the bare check key or keys starting with it plus "|", so another check key
            // that only begins with the same text is not matched. Clearing makes a recurring
            // condition alert at once next time.
            var staleStates = states.Where(s =>
                (s.CheckKey == checkKey || s.CheckKey.StartsWith(checkKey + "|")) &&
                !currentCompositeKeys.Contains(s.CheckKey));
            foreach (CS_MonitorNotificationState state in staleStates)
            {
                await _config.ClearMonitoringNotificationState(state.CheckKey);
            }
        }

        async Task EvaluateResultAsync(IMonitorCheck check, MonitorCheckResult result, MonitoringSettingsModel settings)
        {
            string compositeKey = BuildCompositeKey(check.Key, result.InstanceKey);
            CS_MonitorNotificationState state = await _config.GetMonitoringNotificationState(compositeKey);

            TimeSpan resendInterval = result.Level == MonitorAlertLevel.Critical ? CriticalResendInterval : WarningResendInterval;
            // With no stored state the lifted subtraction below is null and the comparison false,
            // but levelChanged is already true, so a first result always alerts.
            bool levelChanged = state == null || state.LastLevel != result.Level.ToString();
            // Example: a Warning sent 3 days ago stays silent; the same Warning after 7 days, or a
            // Critical on day 3, goes out.
            bool resendIntervalPassed = DateTime.UtcNow - state?.LastSentUtc >= resendInterval;

            if (!levelChanged && !resendIntervalPassed)
            {
                return;
            }

            _logger.Warning("Monitoring check {CheckKey} ({Level}): {Message}", compositeKey, result.Level, result.Message);

            // Muting suppresses only the email; the log entry and stored state still update, so
            // after unmuting an unchanged condition waits for its resend interval.
            if (!settings.Muted)
            {
                await SendAlertAsync(check, result, settings);
            }

            // Saved whether or not any email was sent or succeeded, so an undelivered alert is
            // retried only at the next resend interval or level change.
            await _config.SaveMonitoringNotificationState(new CS_MonitorNotificationState
            {
                CheckKey = compositeKey,
                LastSentUtc = DateTime.UtcNow,
                LastLevel = result.Level.ToString(),
            });
        }

        static string BuildCompositeKey(string checkKey, string instanceKey)
        {
            // An empty instance key keeps the plain check key, e.g. "MsTeamsCertificate";
            // otherwise the result is like "EmailSenderSecretExpiration|MonitoringSender".
            return string.IsNullOrEmpty(instanceKey) ? checkKey : checkKey + "|" + instanceKey;
        }

        async Task SendAlertAsync(IMonitorCheck check, MonitorCheckResult result, MonitoringSettingsModel settings)
        {
            if (settings.AdministratorEmails == null || settings.AdministratorEmails.Count == 0)
            {
                _logger.Warning("Monitoring alert for {CheckKey} could not be sent: no administrator email configured.", check.Key);
                return;
            }

            // One sender, built from the monitoring sender settings, serves all recipients of this
            // alert.
            IEmailSender sender = BuildSender(settings.EmailSender);
            // E.g. "[Critical] MAGIC BravoTo - Email Sender Secret (Monitoring Alert Email
            // Sender)".
            string subject = string.IsNullOrEmpty(result.InstanceDisplayName)
                ? $"[{result.Level}] MAGIC BravoTo - {check.DisplayName}"
                : $"[{result.Level}] MAGIC BravoTo - {check.DisplayName} ({result.InstanceDisplayName})";

            foreach (string admin in settings.AdministratorEmails)
            {
                if (string.IsNullOrWhiteSpace(admin))
                {
                    continue;
                }
                // Each recipient is tried on its own; a failed result or exception for one address
                // is logged and the loop continues.
                try
                {
                    SendEmailResult sendResult = await sender.Send(new SendEmailOptions
                    {
                        TargetMail = admin.Trim(),
                        Subject = subject,
                        BodyText = result.Message,
                        BodyFormat = MimeKit.Text.TextFormat.Text,
                    });
                    if (!sendResult.Success)
                    {
                        _logger.Warning("Failed to send monitoring alert email to {Admin}: {Error}", admin, sendResult.ErrorMessage);
                    }
                }
                catch (Exception e)
                {
                    _logger.Warning(e, "Failed to send monitoring alert email to {Admin}.", admin);
                }
            }
        }

        IEmailSender BuildSender(MonitoringEmailSenderModel senderSettings)
        {
            // Missing sender settings fall back to port 0, no SSL/TLS, no authentication,
            // revocation checking on and the Graph API method.
            var emailConfig = new EmailSenderConfig
            {
                SmtpServerAddress = senderSettings?.SmtpServerAddress,
                SmtpServerPort = senderSettings?.SmtpServerPort ?? 0,
                SenderDisplayName = senderSettings?.EmailDisplayName,
                SenderMail = senderSettings?.EmailAddress,
                SenderPassword = senderSettings?.EmailPassword,
                UseSslTlsEncryption = senderSettings?.UseSslTlsEncryption ?? false,
                UseAuthentication = senderSettings?.UseAuthentication ?? false,
                CheckCertificateRevocation = senderSettings?.CheckCertificateRevocation ?? true,
                GraphApiClientId = senderSettings?.GraphApiClientId,
                GraphApiTenantId = senderSettings?.GraphApiTenantId,
                GraphApiAppSecret = senderSettings?.GraphApiAppSecret,
                SendMethod = senderSettings?.SendMethod ?? EmailSendMethod.GraphApi,
            };
            // Only GraphApi selects GraphApiEmailSender; every other method value gets
            // EmailSender.
            if (emailConfig.SendMethod != EmailSendMethod.GraphApi)
            {
                return new EmailSender(emailConfig, _logger);
            }
            return new GraphApiEmailSender(emailConfig, _logger);
        }
    }
}
