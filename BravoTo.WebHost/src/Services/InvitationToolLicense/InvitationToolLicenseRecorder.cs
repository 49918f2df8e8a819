/*
 * Keeps an encrypted per-device record of whether each registered PBX account has the WebRTC
 * invitation tool licensed. Account-registered and studios-updated events, plus a 60-second resync
 * timer, all funnel into OnPbxAccountUpdated. RecordLine decrypts the stored payload, updates the
 * account's line and writes it back only when the serialized form differs. When a change marks an
 * account as licensed, the invitation tool configuration is checked.
 */
using BravoTo.Module.GarvidexTHPbx.Constants;
using BravoTo.Module.GarvidexTHPbx.Models;
using BravoTo.Module.Common.Licensing;
using BravoTo.Module.Configuration;
using BravoTo.Module.Core.App;
using BravoTo.Module.Core.Models;
using System;
using System.Linq;
using System.Threading;

namespace BravoTo.WebHost.Services.InvitationToolLicense
{
    /// <summary>
    /// Records the Invitation Manager license state of the registered PBX accounts, encrypted, into the settings of
    /// their hybrid devices. The state is re-checked periodically and whenever a registered account is updated.
    /// </summary>
    public class InvitationToolLicenseRecorder : IDisposable
    {
        private readonly CollaborationServer _collaborationServer;
        private readonly IMcsConfigBase _configBase;
        private readonly Services.InvitationTool.InvitationToolConnectionStatus _connectionStatus;
        private readonly Serilog.ILogger _logger;
        private readonly Timer _resyncTimer;
        /// <summary>
        /// Serializes RecordLine's read-decrypt-modify-encrypt-save sequence, which the timer
        /// thread and event threads can run at the same time.
        /// </summary>
        private readonly object _updateLock = new object();

        private static readonly TimeSpan ResyncInterval = TimeSpan.FromSeconds(60);

        public InvitationToolLicenseRecorder(
            CollaborationServer collaborationServer,
            IMcsConfigBase configBase,
            Services.InvitationTool.InvitationToolConnectionStatus connectionStatus,
            Serilog.ILogger logger)
        {
            _collaborationServer = collaborationServer;
            _configBase = configBase;
            _connectionStatus = connectionStatus;
            _logger = logger;

            _collaborationServer.PbxAccountRegistered += OnPbxAccountUpdated;
            _collaborationServer.PbxAccountStudiosUpdated += OnPbxAccountUpdated;

            // The license info is re-checked periodically and whenever a registered account is updated.
            _resyncTimer = new Timer(_ => ResyncRegisteredAccounts(), null, ResyncInterval, ResyncInterval);
        }

        public void Dispose()
        {
            // Timer.Dispose does not wait for a callback already running, so a resync can still
            // finish after this line.
            _resyncTimer.Dispose();
            _collaborationServer.PbxAccountRegistered -= OnPbxAccountUpdated;
            _collaborationServer.PbxAccountStudiosUpdated -= OnPbxAccountUpdated;
        }

        private void ResyncRegisteredAccounts()
        {
            try
            {
                // ToList takes a snapshot before the loop. OnPbxAccountUpdated catches its own
                // errors, so this catch mainly covers fetching and enumerating the accounts.
                foreach (var accountInfo in _collaborationServer.GetRegisteredPbxAccounts().ToList())
                {
                    OnPbxAccountUpdated(accountInfo);
                }
            }
            catch (Exception ex)
            {
                _logger.Warning(ex, "Failed to resync Invitation Manager licenses of the registered accounts.");
            }
        }

        private void OnPbxAccountUpdated(AccountInfo accountInfo)
        {
            // Null accounts or accounts without a device name cannot be mapped to device settings
            // and are ignored.
            if (string.IsNullOrEmpty(accountInfo?.DeviceName))
            {
                return;
            }

            try
            {
                var licenseInfo = _collaborationServer.GetLicenseInfo(accountInfo.DeviceName, accountInfo.AccountIndex);
                if (licenseInfo == null) return;

                // The configuration check runs only when the stored state changed and the account
                // is now licensed. A change to unlicensed only updates the record.
                if (RecordLine(accountInfo, licenseInfo.HasWebRTCInvitationTool))
                {
                    if (licenseInfo.HasWebRTCInvitationTool)
                    {
                        _connectionStatus.CheckConfiguration();
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.ForContext("DeviceName", accountInfo.DeviceName)
                    .Warning(ex, "Failed to record Invitation Manager license of account {AccountIndex} of device {DeviceName}.",
                    accountInfo.AccountIndex, accountInfo.DeviceName);
            }
        }

        private bool RecordLine(AccountInfo accountInfo, bool licensed)
        {
            lock (_updateLock)
            {
                // Blocks on the async settings call; the lock is held for the whole read and save.
                // Devices are matched by exact name equality.
                var deviceSettings = _configBase.GetHybridDeviceSettings().GetAwaiter().GetResult()
                    .FirstOrDefault(d => accountInfo.DeviceName.Equals(d.DeviceName));
                if (deviceSettings == null)
                {
                    return false;
                }

                // An empty stored value is parsed as an empty payload rather than being decrypted.
                var currentPayloadValue = string.IsNullOrEmpty(deviceSettings.InvitationToolLicenseEnc)
                    ? string.Empty
                    : EncryptionService.DecryptString(deviceSettings.InvitationToolLicenseEnc);

                var payload = InvitationToolLicensePayload.Parse(currentPayloadValue, deviceSettings.DeviceName);
                payload.SetLine(accountInfo.AccountIndex, accountInfo.Studios, licensed);
                var serializedPayload = payload.Serialize();

                // Comparing plaintext serializations avoids re-encrypting and saving when nothing
                // changed, e.g. the 60-second resync of an unchanged account returns here.
                if (serializedPayload == currentPayloadValue)
                {
                    return false; // No change of the recorded state.
                }

                _configBase.SaveHybridDeviceInvitationToolLicense(
                    deviceSettings.DeviceName, EncryptionService.EncryptString(serializedPayload)).GetAwaiter().GetResult();

                _logger.ForContext("DeviceName", deviceSettings.DeviceName)
                    .Debug("Invitation Manager license of account {AccountIndex} (Studios={Studios}) of device {DeviceName} recorded: {Licensed}",
                    accountInfo.AccountIndex, accountInfo.Studios, deviceSettings.DeviceName, licensed);
                // True tells the caller the stored record changed.
                return true;
            }
        }
    }
}
