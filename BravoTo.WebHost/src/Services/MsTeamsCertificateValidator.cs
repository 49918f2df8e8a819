/*
 * Checks the Microsoft Teams server certificate once a day and whenever the Teams connect state
 * changes, and records certificate problems as error codes on the Teams configuration. Both
 * triggers call InitiateValidation, which acts only when the connect state is Ok. It reads the
 * thumbprint from the collaboration server settings, looks the certificate up in the personal
 * store with GetCertificate, and passes the result to GetExpiryDate even when it is null.
 * GetExpiryDate adds a NotFound, HasExpired or IsGoingToExpire code to the Teams config errors and
 * logs the outcome. The daily timer runs only when the MicrosoftTeams feature flag is enabled, but
 * the state-change subscription is always active.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Timers;
using BravoTo.Module.Common.Validation;
using BravoTo.Module.Core.App;
using BravoTo.Module.Core.Models;
using BravoTo.WebHost.Hubs;
using BravoTo.WebHost.Pages.Home;
using BravoTo.WebHost.Services.Configuator;
using Microsoft.AspNetCore.SignalR;
using Microsoft.FeatureManagement;
using Serilog;
using Timer = System.Timers.Timer;

namespace BravoTo.WebHost.Services;

public class MsTeamsCertificateValidator : IDisposable
{
    private readonly ICollaborationServerConfiguration _config;
    private readonly ILogger _logger;
    private readonly IHubContext<NotificationHub> _hub;
    private readonly Timer _timer;
    private readonly IFeatureManager _featureManager;
    private readonly CollaborationServer _collaborationServer;
    public IEnumerable<MsTeamsConfigErrorCode> _error;
    public StatusMonitorModel _statusMonitor;

    public MsTeamsCertificateValidator(ICollaborationServerConfiguration config, ILogger logger, IHubContext<NotificationHub> hub,IFeatureManager featureManager,CollaborationServer collaborationServer)
    {
        _config = config;
        _logger = logger;
        _hub = hub;
        _featureManager = featureManager;
        _collaborationServer = collaborationServer;
        // The interval is one day in milliseconds (86,400,000), and System.Timers.Timer repeats by
        // default, so once started it fires daily.
        _timer = new Timer(TimeSpan.FromDays(1).TotalMilliseconds);
        _timer.Elapsed += OnTimerElapsed;
        // Because this subscription is made here, a connect-state change revalidates at once,
        // whatever the feature flag check below decides.
        _collaborationServer.CollaborationTools.TeamsConnectStateUpdated += OnTeamsConnectStateUpdate;
        // The flag is checked on a background task, so the constructor does not wait for it. Until
        // the task completes the timer stays stopped, and if the flag is off it never starts.
        Task.Run(async () =>
        {
            if (await featureManager.IsEnabledAsync("MicrosoftTeams"))
            {
                _timer.Start();
            }
        });
    }
        /// <summary>
        /// Detaches both handlers and stops the timer, so no further validation is triggered after
        /// disposal.
        /// </summary>
        public void Dispose()
    {
        _collaborationServer.CollaborationTools.TeamsConnectStateUpdated -= OnTeamsConnectStateUpdate;
        _timer.Elapsed-= OnTimerElapsed;
        _timer.Stop();
    }

    /// <summary>
    /// Runs on the timer thread or on the thread that raises the state event. Nothing is returned;
    /// the result ends up in the Teams config errors, written by GetExpiryDate.
    /// </summary>
    public void InitiateValidation()
    {
        _logger.Information("Starting Teams Certificate validation");
        if ((_collaborationServer.CollaborationTools.TryGetMicrosoftTeams(out var teams)))
        {
            var connectState = teams.GetConfigInfo().ConnectState;
            switch (connectState)
            {
                case MsTeamsConnectState.NotConfigured:
                    _logger.Information("No MS-Teams connection configured");
                    break;
                case MsTeamsConnectState.InvalidConfiguration:
                    _logger.Information("Invalid Configuration");
                    break;
                case MsTeamsConnectState.Ok:
                    var cert = GetCertificate(GetThumbprint());
                    if (cert != null)
                    {
                        GetExpiryDate(cert);
                    }
                    else
                    {
                        // Passing the null certificate on is what records
                        // ServerLocalCertificateNotFound in the config errors.
                        GetExpiryDate(cert);
                        _logger.Information("No MS-Teams certificate was found for the configured thumbprint");
                    }

                        break;
            }
        }
        else
        {
            _logger.Information("Can not initiate MS-Teams-Connection");
        }
    }


    /// <summary>
    /// Returns the configured certificate thumbprint. When no Teams connection settings exist, it
    /// logs a warning and returns a message text in place of the thumbprint.
    /// </summary>
    public string GetThumbprint()
    {
        var settings = _config.GetTeamsConnectionSettings();
        if (settings == null)
        {
            _logger.Warning("No thumbprint for MS-Teams certificate found.");
            return  "No thumbprint for MS-Teams certificate found.";
        }
        return settings.Certificate;
    }

    /// <summary>
    /// Looks a certificate up by thumbprint and returns the first match. It returns null for a null
    /// or empty thumbprint, when nothing matches, or when opening or searching the store throws.
    /// </summary>
    public X509Certificate2 GetCertificate(string thumbprint)
    {
        X509Certificate2 cert = null;

        // Non-hex characters such as spaces or colons are removed and letters are uppercased
        // before the search, so "ab:cd 12" is searched as "ABCD12".
        if (!string.IsNullOrEmpty(thumbprint))
        {
            // Regex allows only hex digits.
            thumbprint = Regex.Replace(thumbprint, @"[^\da-fA-F]", string.Empty).ToUpper();
            var store = new X509Store(StoreName.My, CertificateValidation.PersonalStoreLocation);
            try
            {
                store.Open(OpenFlags.ReadOnly);
                // validOnly is false, so expired or untrusted certificates are still found, which
                // lets GetExpiryDate report them as expired.
                var certCollection = store.Certificates.Find(X509FindType.FindByThumbprint, thumbprint, false);
                if (certCollection.Count > 0)
                {
                    cert = certCollection[0];
                }
            }
            catch
            {
                // ignored
            }
            finally
            {
                // Close runs in finally, so the store is released even when Open or Find throws.
                store.Close();
            }
        }
        
        
        return cert;
    }

    /// <summary>
    /// Returns the certificate's NotAfter and the whole days left, and adds an error code to the
    /// Teams config. It returns default (DateTime.MinValue, 0) when the certificate is null or the
    /// Teams tool is unavailable.
    /// </summary>
    public (DateTime ExpiryDate, int DaysLeft) GetExpiryDate(X509Certificate2 cert)
    {
        var expiryDate = new DateTime();
        var dateNow = DateTime.Now;
        var days = 0;

        if (cert == null)
        {
            if ((_collaborationServer.CollaborationTools.TryGetMicrosoftTeams(out var teams)))
            {
                teams.GetConfigInfo().ConfigErrors.Add(MsTeamsConfigErrorCode.ServerLocalCertificateNotFound);
            }

            _logger.Warning("No Certificate was found");
            return default;
        }


        if ((_collaborationServer.CollaborationTools.TryGetMicrosoftTeams(out var teamsObj)))
        {
            expiryDate = cert.NotAfter;
            // The cast truncates toward zero: a NotAfter 10.7 days from now gives 10, which falls
            // into the under-30 branch.
            days = (int)(expiryDate - dateNow).TotalDays;


            // The value is compared against 0 and then 30 days, and only one branch runs, so each
            // call adds at most one of HasExpired or IsGoingToExpire.
            if (days < TimeSpan.FromDays(0).TotalDays)
            {
                teamsObj.GetConfigInfo().ConfigErrors.Add(MsTeamsConfigErrorCode.ServerLocalCertificateHasExpired);
                _logger.Warning($"Teams Certificate expired.");
            }

            else if (days < TimeSpan.FromDays(30).TotalDays)
            {
                teamsObj.GetConfigInfo().ConfigErrors.Add(MsTeamsConfigErrorCode.ServerLocalCertificateIsGoingToExpire);
                _logger.Warning($"Teams Certificate will expire in less then 30 Days!");
            }

            else
            {
                _logger.Information("Certificate will expire in {Days} Days at {Date}", days, expiryDate);
            }

            
                return (expiryDate, days);
            
        }

        return default;
    }

    /// <summary>
    /// Returns the subject's distinguished name without its first three characters, so "CN=media"
    /// becomes "media". A null certificate logs a warning and returns null.
    /// </summary>
    public string GetCertificateName(X509Certificate2 cert)
    {
        if (cert == null)
        {
            _logger.Warning("No Certificate was found");
            return null;
        }

        return cert.SubjectName.Name.Remove(0,3);
    }

    /// <summary>
    /// The new state argument is not used; InitiateValidation reads the state again from the Teams
    /// config itself.
    /// </summary>
    public void OnTeamsConnectStateUpdate(MsTeamsConnectState connectState)
    {
        InitiateValidation();
    }
    public void OnTimerElapsed(object source, ElapsedEventArgs e)
    {
        InitiateValidation();

    }
}
