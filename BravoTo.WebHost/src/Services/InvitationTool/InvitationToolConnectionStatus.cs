/*
 * Keeps thread-safe status of outgoing notification calls to the WebRTC Invitation Manager and
 * checks whether its URL setting and licenses are present. Callers report each call outcome
 * through ReportCallSucceeded or ReportCallFailed, and each incoming notification through
 * ReportNotificationReceived. These update fields shared under one lock, which State and the Last*
 * properties read back. Logging follows transitions: a warning on the first failure, an
 * information entry on recovery, and a one-time warning when a licensed device exists but no URL
 * is set. ToolUrl and IsToolLicensed are read anew on every access.
 */
using System;
using System.Linq;
using BravoTo.Module.Common.Licensing;
using BravoTo.Module.Configuration;
using BravoTo.WebHost.Models.ApiModels;
using Microsoft.Extensions.Configuration;
using Serilog;

namespace BravoTo.WebHost.Services.InvitationTool
{
    /// <summary>
    /// Tracks whether the WebRTC Invitation Manager is reachable. Changes of
    /// WebRTC invitations made by THipPro clients are notified to the tool.
    /// </summary>
    public class InvitationToolConnectionStatus
    {
        public const string ToolUrlSetting = "WebRtcInvitationManager:ToolUrl";

        readonly IConfiguration _configuration;
        readonly IMcsConfigBase _configBase;
        readonly ILogger _logger;

        readonly object _lock = new object();
        /// <summary>
        /// Reflects only the most recent call; together with _lastCallUtc it drives State and
        /// decides which log level a report gets.
        /// </summary>
        bool _lastCallFailed;
        DateTime? _lastCallUtc;
        DateTime? _lastSuccessUtc;
        string _lastError;
        DateTime? _lastReceivedUtc;
        /// <summary>
        /// Set once under _lock and never reset, so the missing-URL warning appears at most once
        /// per instance even if CheckConfiguration runs again.
        /// </summary>
        bool _missingToolUrlLogged;

        public InvitationToolConnectionStatus(IConfiguration configuration, IMcsConfigBase configBase, ILogger logger)
        {
            _configuration = configuration;
            _configBase = configBase;
            _logger = logger;
            // A missing URL with no license only merits a debug entry; the licensed case is left
            // to CheckConfiguration, which warns.
            if (string.IsNullOrWhiteSpace(ToolUrl) && !IsToolLicensed)
            {
                _logger.Debug("No device with WebRTC Invitation Manager license, setting {Setting} not needed.", ToolUrlSetting);
            }
            CheckConfiguration();
        }

        /// <summary>
        /// A missing key gives an empty string, so callers test with IsNullOrWhiteSpace rather than
        /// for null.
        /// </summary>
        public string ToolUrl => _configuration[ToolUrlSetting] ?? string.Empty;

        /// <summary>
        /// True if the WebRTC Invitation Manager license is registered on any device.
        /// </summary>
        public bool IsToolLicensed
        {
            get
            {
                try
                {
                    // Blocks on the asynchronous settings read, then decrypts and parses each
                    // device's license on every access; IsInUse tests this last, so the URL and
                    // received-time checks can short-circuit it.
                    var devices = _configBase.GetHybridDeviceSettings().GetAwaiter().GetResult();
                    return devices
                        .Where(d => !string.IsNullOrEmpty(d.InvitationToolLicenseEnc))
                        .Any(d => InvitationToolLicensePayload.Parse(EncryptionService.DecryptString(d.InvitationToolLicenseEnc), d.DeviceName).IsAnyStudioLicensed());
                }
                catch (Exception e)
                {
                    _logger.Debug(e, "Unable to read the WebRTC Invitation Manager licenses.");
                    // An exception from the read, or from any single device's decrypt or parse,
                    // ends the whole evaluation with false, even if another device holds a valid
                    // license.
                    return false;
                }
            }
        }

        /// <summary>
        /// WebRTC Invitation Manager is in use: a tool URL is configured, a notification
        /// from the tool was received or a device has the WebRTC Invitation Manager license.
        /// </summary>
        public bool IsInUse => !string.IsNullOrWhiteSpace(ToolUrl) || LastReceivedUtc != null || IsToolLicensed;

        /// <summary>
        /// Logs a warning once if the WebRTC Invitation Manager is used but the setting
        /// for the notification is missing (the installer sets it).
        /// </summary>
        public void CheckConfiguration()
        {
            if (string.IsNullOrWhiteSpace(ToolUrl) && IsToolLicensed)
            {
                lock (_lock)
                {
                    if (_missingToolUrlLogged)
                    {
                        return;
                    }
                    // The flag is claimed under the lock but the warning is written outside it, so
                    // concurrent callers log once without holding the lock while logging.
                    _missingToolUrlLogged = true;
                }
                _logger.Warning(
                    "Setting {Setting} is empty although a device has the WebRTC Invitation Manager license: changes of WebRTC invitations made by THipPro clients are not passed on to the tool (the installer sets it when the WebRTC Invitation Manager is selected; otherwise set it to the local URL of the tool).",
                    ToolUrlSetting);
            }
        }

        public InvitationToolNotificationState State
        {
            get
            {
                // An empty URL takes precedence over recorded call results, so removing the
                // setting reports NOT_CONFIGURED even after earlier calls.
                if (string.IsNullOrWhiteSpace(ToolUrl))
                {
                    return InvitationToolNotificationState.NOT_CONFIGURED;
                }
                lock (_lock)
                {
                    // No call has been reported since construction, whether successful or not.
                    if (_lastCallUtc == null)
                    {
                        return InvitationToolNotificationState.NOT_USED_YET;
                    }
                    return _lastCallFailed ? InvitationToolNotificationState.FAILED : InvitationToolNotificationState.OK;
                }
            }
        }

        public DateTime? LastCallUtc { get { lock (_lock) { return _lastCallUtc; } } }

        public DateTime? LastSuccessUtc { get { lock (_lock) { return _lastSuccessUtc; } } }

        public string LastError { get { lock (_lock) { return _lastError; } } }

        public DateTime? LastReceivedUtc { get { lock (_lock) { return _lastReceivedUtc; } } }

        public void ReportCallSucceeded(string toolUrl)
        {
            bool recovered;
            lock (_lock)
            {
                // Only a success right after a failure counts as recovery; the first success after
                // construction logs nothing.
                recovered = _lastCallFailed;
                _lastCallFailed = false;
                _lastCallUtc = DateTime.UtcNow;
                // Both timestamps get the same value, so after a success LastCallUtc equals
                // LastSuccessUtc; ReportCallFailed leaves _lastSuccessUtc alone, so it keeps
                // showing the last good call.
                _lastSuccessUtc = _lastCallUtc;
                _lastError = null;
            }
            if (recovered)
            {
                _logger.Information("WebRTC Invitation Manager {ToolUrl} is reachable again.", toolUrl);
            }
        }

        public void ReportCallFailed(string toolUrl, string error)
        {
            bool firstFailure;
            lock (_lock)
            {
                // True at construction and after any success, so a run of failures logs one
                // warning followed by debug entries until a success resets it.
                firstFailure = !_lastCallFailed;
                _lastCallFailed = true;
                _lastCallUtc = DateTime.UtcNow;
                _lastError = error;
            }
            if (firstFailure)
            {
                _logger.Warning(
                    "WebRTC Invitation Manager {ToolUrl} not reached: {Error}. Changes of WebRTC invitations made by THipPro clients do not reach its open pages (check the setting {Setting} and that the tool is running).",
                    toolUrl, error, ToolUrlSetting);
            }
            else
            {
                _logger.Debug("WebRTC Invitation Manager {ToolUrl} still not reached: {Error}", toolUrl, error);
            }
        }

        public void ReportNotificationReceived()
        {
            lock (_lock)
            {
                // Only the time is kept; a non-null value makes IsInUse true even without a URL or
                // license.
                _lastReceivedUtc = DateTime.UtcNow;
            }
        }
    }
}
